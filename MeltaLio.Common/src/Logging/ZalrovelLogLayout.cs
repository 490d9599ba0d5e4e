/*
 * Extends the log4net pattern layout so a layout pattern can print the fields of a LogMessage
 * passed as the logged object. The constructor registers four named converters. At format time
 * log4net hands each converter the LoggingEvent, and the converter writes one LogMessage field.
 * Events whose message object is not a LogMessage produce empty output for these names.
 */
using log4net.Core;
using log4net.Layout;
using log4net.Util;
using System;

namespace MeltaLio.Common.Logging
{
    /// <summary>
    /// Pattern layout that adds the zalrovel-message, zalrovel-subject, zalrovel-module and
    /// zalrovel-timestamp pattern names.
    /// </summary>
    public class ZalrovelLogLayout : PatternLayout
    {
        public ZalrovelLogLayout()
        {
            // Registering in the constructor makes these names usable in the conversion pattern
            // set on this layout, e.g. %zalrovel-module.
            AddConverter(new ConverterInfo { Name = "zalrovel-message", Type = typeof(ZalrovelLogMessageConverter) });
            AddConverter(new ConverterInfo { Name = "zalrovel-subject", Type = typeof(ZalrovelLogSubjectConverter) });
            AddConverter(new ConverterInfo { Name = "zalrovel-module", Type = typeof(ZalrovelLogModuleConverter) });
            AddConverter(new ConverterInfo { Name = "zalrovel-timestamp", Type = typeof(ZalrovelLogTimestampConverter) });
        }
    }

    public class ZalrovelLogMessageConverter : PatternConverter
    {
        protected override void Convert(System.IO.TextWriter writer, object state)
        {
            LoggingEvent evt = state as LoggingEvent;
            LogMessage logMessage = evt.MessageObject as LogMessage;
            if (logMessage != null)
                writer.Write(logMessage.Message);
        }
    }

    public class ZalrovelLogSubjectConverter : PatternConverter
    {
        protected override void Convert(System.IO.TextWriter writer, object state)
        {
            LoggingEvent evt = state as LoggingEvent;
            LogMessage logMessage = evt.MessageObject as LogMessage;
            if (logMessage != null)
                writer.Write(logMessage.Subject);
        }
    }

    public class ZalrovelLogModuleConverter : PatternConverter
    {
        protected override void Convert(System.IO.TextWriter writer, object state)
        {
            LoggingEvent evt = state as LoggingEvent;
            LogMessage logMessage = evt.MessageObject as LogMessage;
            if (logMessage != null)
                writer.Write(logMessage.Module);
        }
    }

    public class ZalrovelLogTimestampConverter : PatternConverter
    {
        protected override void Convert(System.IO.TextWriter writer, object state)
        {
            LoggingEvent evt = state as LoggingEvent;
            LogMessage logMessage = evt.MessageObject as LogMessage;
            // The DateTime goes through TextWriter.Write without a format string, so it appears in
            // its default text form; the value is the UTC time set when the LogMessage was built,
            // or the one read back by Deserialize.
            if (logMessage != null)
                writer.Write(logMessage.Timestamp);
        }
    }
}
