using System;
using System.IO;
using System.Reflection;

using log4net;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Logging
{
    /// <summary>
    /// Base logger that builds a LogMessage and routes it through LogToSystem, which subclasses may
    /// override to redirect entries elsewhere.
    /// </summary>
    public class BaseLog
    {
        #region Members
        /// <summary>
        /// One log4net logger for the whole process, named after BaseLog, so log4net configuration
        /// for this type governs every entry written here.
        /// </summary>
        private static readonly ILog armalog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion Members

        #region Methods

        #region Log - for no field/category/level

        /// <summary>
        /// Sends message to System
        /// </summary>
        /// <param name="type">Log level</param>
        /// <param name="module">Module where call comes from</param>
        /// <param name="subject">Action type</param>
        /// <param name="formattedMessage">Message in string format with up to 19 parameters in arrays</param>
        /// <param name="arguments">One or more up to 19 strings that will replace parameters in formattedMessage.</param>
        public void Log(EnumLogType type, string module, string subject, string formattedMessage, params object[] arguments)
        {
            LogMessage log = new LogMessage();
            log.Type = type;
            log.Module = module;
            log.Subject = subject;
            // The arguments are formatted first and the result is then cut to 20000 characters, so
            // a long exception text or argument list cannot grow an entry without bound.
            log.Message = string.Format(formattedMessage, arguments).Trunc(20000);

            // This goes through the virtual LogToSystem, so a subscriber to Logger.LogCreated
            // receives this entry instead of log4net.
            LogToSystem(log);
        }


        public void LogFull(EnumLogType type, string module, string subject, string formattedMessage, params object[] arguments)
        {
            LogMessage log = new LogMessage();
            log.Type = type;
            log.Module = module;
            log.Subject = subject;
            // The arguments are formatted in, but the message is not passed through Trunc.
            log.Message = string.Format(formattedMessage, arguments);

            LogToSystem(log);
        }
        #endregion Log - for no field/category/level

        #region Log - for File Only logging

        /// <summary>
        /// Sends message to System
        /// </summary>
        /// <param name="type">Log level</param>
        /// <param name="module">Module where call comes from</param>
        /// <param name="subject">Action type</param>
        /// <param name="writeToFileOnly">True for file only, False for system log</param>
        /// <param name="formattedMessage">Message in string format with up to 19 parameters in arrays</param>
        /// <param name="arguments">One or more up to 19 strings that will replace parameters in formattedMessage.</param>
        public void Log(EnumLogType type, string module, string subject, bool writeToFileOnly, string formattedMessage, params object[] arguments)
        {
            LogMessage log = new LogMessage();
            log.Type = type;
            log.Module = module;
            log.Subject = subject;
            // This overload does not truncate, unlike the one without writeToFileOnly.
            log.Message = string.Format(formattedMessage, arguments);

            // When true, LogToSystem and any LogCreated subscriber are bypassed and the entry goes
            // straight to log4net.
            if (writeToFileOnly)
            {
                LogToFile(log);
            }
            else
            {
                LogToSystem(log);
            }
        }
        #endregion Log - for File Only logging

        #region Exception

        /// <summary>
        /// Writes Exception to log
        /// </summary>
        /// <param name="subject">Action type</param>
        /// <param name="ex">The Exception</param>
        public void Exception(string subject, Exception ex)
        {
            LogMessage log = new LogMessage();
            // A caught exception is recorded with type Error, not Exception, so log4net writes it
            // at Error rather than Fatal level.
            log.Type = EnumLogType.Error; // Exceptions are logged as errors
            // Module stays unset when the exception has no Source.
            if (ex.Source != null)
            {
                log.Module = ex.Source;
            }

            log.Subject = subject;
            // ToString includes the stack trace and inner exceptions, which is why the same 20000
            // character cap applies here.
            log.Message = ex.ToString().Trunc(20000);

            LogToSystem(log);
        }
        #endregion Exception

        #endregion Methods

        /// <summary>
        /// This is the default sink, which writes to log4net; Logger overrides it to raise its
        /// event first.
        /// </summary>
        public virtual void LogToSystem(LogMessage log)
        {          
            LogToFile(log);
        }

        #region Internal Methods
        /// <summary>
        /// Write Log message to log
        /// </summary>
        /// <param name="log">Parsed Log message</param>
        public void LogToFile(LogMessage log)
        {
            bool blSuccess = true;
            string strError = string.Empty;
            try
            {
                // PadRight aligns the columns, for example "Info" becomes "Info" followed by five
                // spaces. PadRight throws if Module is null, and that failure is caught below.
                string logMessageLine = string.Format(
                    " {0} | {1} | {2} | {3}",
                    log.Type.ToString().PadRight(9, ' '),
                    log.Module.PadRight(20, ' '),
                    log.Subject,
                    log.Message);

                // System shares Warn with Warning, Exception maps to Fatal, None writes nothing,
                // and any other value falls back to Info.
                switch (log.Type)
                {
                    case EnumLogType.Exception:
                        armalog.Fatal(log);
                        break;
                    case EnumLogType.Error:
                        armalog.Error(log);
                        break;
                    case EnumLogType.Warning:
                        armalog.Warn(log);
                        break;
                    case EnumLogType.System:
                        armalog.Warn(log);
                        break;
                    case EnumLogType.Debug:
                        armalog.Debug(log);
                        break;
                    case EnumLogType.Info:
                        armalog.Info(log);
                        break;
                    case EnumLogType.None:
                        //Ignore
                        break;
                    default:
                        armalog.Info(log);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Failures are recorded rather than rethrown, so logging never breaks the caller.
                blSuccess = false;
                strError = ex.Message;
            }

            #region Mark log item as failed
            try
            {
                // A second attempt reports the failure itself, first with the error text and then
                // with the module and subject that could not be logged.
                if (!blSuccess && armalog != null)
                {
                    LogMessage log2 = new LogMessage();
                    log2.Module = "BaseLog";
                    log2.Subject = "LogToFile";
                    log2.Timestamp = DateTime.Now;
                    log2.Message = "Failed to Log. Error: " + strError;
                    log2.Type = EnumLogType.Error;

                    armalog.Error(log2);

                    // The second message is only written when the original entry has both fields,
                    // because concatenating them is how the failed entry is identified.
                    if (log != null && log.Module != null && log.Subject != null)
                    {

                        log2.Module = "BaseLog";
                        log2.Subject = "LogToFile";
                        log2.Timestamp = DateTime.Now;
                        log2.Message = "Failed to Log. Module: " + log.Module + ", Subject: " + log.Subject;
                        log2.Type = EnumLogType.Error;

                        armalog.Error(log2);
                    }
                }
            }
            catch (Exception) { }
            #endregion Mark log item as failed
            
        }
        #endregion Internal Methods
    }
}
