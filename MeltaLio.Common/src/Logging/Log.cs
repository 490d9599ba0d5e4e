using System;
using System.Threading;

namespace MeltaLio.Common.Logging
{
    /// <summary>
    /// The log makes it simple to log information of different kind. it can be asked to log:
    /// 
    /// Debug
    /// Info
    /// System
    /// Warning
    /// Error
    /// Exception
    /// 
    /// It also provides the developer with the ability to land exceptions into the regular log,
    /// which will log them as errors with the exception text.
    /// 
    /// Please notice that it very easy to trill log files to the point of non-usability.
    /// 
    /// Info/Warning/Error logs should be as descriptive as possible.
    /// 
    /// </summary>
    public class Log
    {
        #region Implementation of Singleton

        /// <summary>
        /// The instance is created on first use of Instance and shared by every static call.
        /// </summary>
        private static Logger instance = null;

        /// <summary>
        /// Main Instance of the Log class. It is static and thus you may access the class functions directly.
        /// </summary>
        public static Logger Instance
        {
            get
            {
                // Lazy creation; when two threads race, only the first Logger is kept, so every
                // caller gets the object that LogCreated subscribers attach to.
                if (instance == null)
                {
                    Interlocked.CompareExchange(ref instance, new Logger(), null);
                }

                return instance;
            }
        }
        #endregion Implementation of Signleton

        #region Methods
        #region Debug

        /// <summary>
        /// Logs a debug message.
        /// </summary>
        /// <param name="module">Module where call comes from</param>
        /// <param name="formattedMessage">Message in string format with up to 19 parameters in arrays</param>
        /// <param name="arguments">One or more up to 19 strings that will replace parameters in formattedMessage.</param>
        public static void Debug(string module, string subject, string formattedMessage, params object[] arguments)
        {
            // All static helpers delegate to the shared Logger, so an event subscriber sees
            // entries from every module.
            Instance.Log(EnumLogType.Debug, module, subject, formattedMessage, arguments);
        }

        /// <summary>
        /// Logs a debug message if the boolean value is true.
        /// </summary>
        /// <param name="check">logging will only occur if this value is true.</param>
        /// <param name="module">Module where call comes from</param>
        /// <param name="formattedMessage">Message in string format with up to 19 parameters in arrays</param>
        /// <param name="arguments">One or more up to 19 strings that will replace parameters in formattedMessage.</param>
        public static void Debug(bool check, string module, string subject, string formattedMessage, params object[] arguments)
        {
            // The check lets callers keep a verbose call in place and switch it off without
            // building a message, though the arguments are still evaluated.
            if (check)
            {
                Instance.Log(EnumLogType.Debug, module, subject, formattedMessage, arguments);
            }
        }

        /// <summary>
        /// Logs a debug message.
        /// </summary>
        /// <param name="module">Module where call comes from</param>
        /// <param name="subject">Action type</param>
        /// <param name="writeToFileOnly">True for file only, False for system log</param>
        /// <param name="formattedMessage">Message in string format with up to 19 parameters in arrays</param>
        /// <param name="arguments">One or more up to 19 strings that will replace parameters in formattedMessage.</param>
        public static void Debug(string module, string subject, bool writeToFileOnly, string formattedMessage, params object[] arguments)
        {
            // Passing writeToFileOnly as true bypasses the LogCreated event, which is useful for
            // entries a database subscriber should not see.
            Instance.Log(EnumLogType.Debug, module, subject, writeToFileOnly, formattedMessage, arguments);
        }

        /// <summary>
        /// Logs a debug message if the boolean value is true.
        /// </summary>
        /// <param name="check">logging will only occur if this value is true.</param>
        /// <param name="module">Module where call comes from</param>
        /// <param name="subject">Action type</param>
        /// <param name="writeToFileOnly">True for file only, False for system log</param>
        /// <param name="formattedMessage">Message in string format with up to 19 parameters in arrays</param>
        /// <param name="arguments">One or more up to 19 strings that will replace parameters in formattedMessage.</param>
        public static void Debug(bool check, string module, string subject, bool writeToFileOnly, string formattedMessage, params object[] arguments)
        {
            if (check)
            {
                Instance.Log(EnumLogType.Debug, module, subject, writeToFileOnly, formattedMessage, arguments);
            }
        }

        #endregion Debug

        #region Info

        /// <summary>
        /// Logs an info message.
        /// Information logging should be used to log general information about the applications state. Such as:
        /// General configurations completed, already loaded etc.
        /// </summary>
        /// <param name="module">Module where call comes from</param>
        /// <param name="formattedMessage">Message in string format with up to 19 parameters in arrays</param>
        /// <param name="arguments">One or more up to 19 strings that will replace parameters in formattedMessage.</param>
        public static void Info(string module, string subject, string formattedMessage, params object[] arguments)
        {
            Instance.Log(EnumLogType.Info, module, subject, formattedMessage, arguments);
        }


        /// <summary>
        /// Logs an info message with no column truncation
        /// </summary>
        /// <param name="module">Module where call comes from</param>
        /// <param name="formattedMessage">Message in string format with up to 19 parameters in arrays</param>
        /// <param name="arguments">One or more up to 19 strings that will replace parameters in formattedMessage.</param>
        public static void InfoFull(string module, string subject, string formattedMessage, params object[] arguments)
        {
            // This goes through LogFull, so the 20000 character cap is not applied to the message.
            Instance.LogFull(EnumLogType.Info, module, subject, formattedMessage, arguments);
        }

        /// <summary>
        /// Logs an info message if the boolean value is true.
        /// Information logging should be used to log general information about the applications state. Such as:
        /// General configurations completed, already loaded etc.
        /// </summary>
        /// <param name="module">Module where call comes from</param>
        /// <param name="check">logging will only occur if this value is true.</param>
        /// <param name="formattedMessage">Message in string format with up to 19 parameters in arrays</param>
        /// <param name="arguments">One or more up to 19 strings that will replace parameters in formattedMessage.</param>
        public static void Info(bool check, string module, string subject, string formattedMessage, params object[] arguments)
        {
            if (check)
            {
                Instance.Log(EnumLogType.Info, module, subject, formattedMessage, arguments);
            }
        }

        /// <summary>
        /// Logs an info message.
        /// Information logging should be used to log general information about the applications state. Such as:
        /// General configurations completed, already loaded etc.
        /// </summary>
        /// <param name="module">Module where call comes from</param>
        /// <param name="subject">Action type</param>
        /// <param name="writeToFileOnly">True for file only, False for system log</param>
        /// <param name="formattedMessage">Message in string format with up to 19 parameters in arrays</param>
        /// <param name="arguments">One or more up to 19 strings that will replace parameters in formattedMessage.</param>
        public static void Info(string module, string subject, bool writeToFileOnly, string formattedMessage, params object[] arguments)
        {
            Instance.Log(EnumLogType.Info, module, subject, writeToFileOnly, formattedMessage, arguments);
        }

        /// <summary>
        /// Logs an info message if the boolean value is true.
        /// Information logging should be used to log general information about the applications state. Such as:
        /// General configurations completed, already loaded etc.
        /// </summary>
        /// <param name="module">Module where call comes from</param>
        /// <param name="check">logging will only occur if this value is true.</param>
        /// <param name="subject">Action type</param>
        /// <param name="writeToFileOnly">True for file only, False for system log</param>
        /// <param name="formattedMessage">Message in string format with up to 19 parameters in arrays</param>
        /// <param name="arguments">One or more up to 19 strings that will replace parameters in formattedMessage.</param>
        public static void Info(bool check, string module, string subject, bool writeToFileOnly, string formattedMessage, params object[] arguments)
        {
            if (check)
            {
                Instance.Log(EnumLogType.Info, module, subject, writeToFileOnly, formattedMessage, arguments);
            }
        }
        #endregion Info

        #region System

        /// <summary>
        /// Logs a System message.
        /// </summary>
        /// <param name="module">Module where call comes from</param>
        /// <param name="formattedMessage">Message in string format with up to 19 parameters in arrays</param>
        /// <param name="arguments">One or more up to 19 strings that will replace parameters in formattedMessage.</param>
        public static void System(string module, string subject, string formattedMessage, params object[] arguments)
        {
            // System entries reach log4net at Warn level.
            Instance.Log(EnumLogType.System, module, subject, formattedMessage, arguments);
        }
        #endregion System

        #region Warning

        /// <summary>
        /// Writes a Warning message to log
        /// </summary>
        /// <param name="module">Module where call comes from</param>
        /// <param name="formattedMessage">Message in string format with up to 19 parameters in arrays</param>
        /// <param name="arguments">One or more up to 19 strings that will replace parameters in formattedMessage.</param>
        public static void Warning(string module, string subject, string formattedMessage, params object[] arguments)
        {
            Instance.Log(EnumLogType.Warning, module, subject, formattedMessage, arguments);
        }
        #endregion Warning

        #region Error

        /// <summary>
        /// Writes an error message to log
        /// </summary>
        /// <param name="module">Module where call comes from</param>
        /// <param name="formattedMessage">Message in string format with up to 19 parameters in arrays</param>
        /// <param name="arguments">One or more up to 19 strings that will replace parameters in formattedMessage.</param>
        public static void Error(string module, string subject, string formattedMessage, params object[] arguments)
        {
            Instance.Log(EnumLogType.Error, module, subject, formattedMessage, arguments);
        }
        #endregion Error

        #region Exception

        /// <summary>
        /// Writes Exception to log
        /// </summary>
        /// <param name="subject">Action type</param>
        /// <param name="ex">The Exception</param>
        public static void Exception(string subject, System.Exception ex)
        {
            // The exception is recorded as an Error entry, with its Source as the module and the
            // full exception text as the message.
            Instance.Exception(subject, ex);
        }
        #endregion Exception

        /// <summary>
        /// When registering LogCreated OnLogCreation, Call this method instead to avoid global log events.
        /// </summary>
        /// <param name="log"></param>
        public static void BaseLogToSystem(LogMessage log)
        {
            // A LogCreated handler that calls this writes to log4net without raising LogCreated
            // again, which avoids re-entering the handler.
            Instance.BaseLogToSystem(log);
        }

        /// <summary>
        /// Logger adds the LogCreated event in front of the base routing; with no subscriber it
        /// behaves exactly like BaseLog.
        /// </summary>
        public class Logger : BaseLog
        {
            /// <summary>
            /// This event is raised when a new log is being made.
            /// This event is best used to store logs to a database.
            /// </summary>
            public event LogEventHanadler LogCreated;
            public delegate void LogEventHanadler(LogMessage log);
            /// <summary>
            /// When a handler is attached, only the handlers receive the entry and log4net is
            /// skipped, so a handler that wants file output too must call BaseLogToSystem itself.
            /// </summary>
            public override void LogToSystem(LogMessage log)
            {
                if (LogCreated != null)
                {
                    // An exception thrown by a handler propagates to whoever logged the entry.
                    LogCreated(log);
                }
                else
                {
                    BaseLogToSystem(log);
                }
            }

            /// <summary>
            /// This exposes the base implementation so that the static Log.BaseLogToSystem can
            /// reach it past the override.
            /// </summary>
            public void BaseLogToSystem(LogMessage log)
            {
                    base.LogToSystem(log);
            }
        }

        #endregion Methods

    }
}
