/*
 * Routes the IUIHost output calls into the shared logging facade under the "Windows.FileSystem"
 * source: errors go to Error, warnings to Warning, verbose text to Debug, and headers and plain
 * lines to Info.
 */
namespace MeltaLio.Client.Windows.FileSystem.Vss {
    class LogWriter : IUIHost {
        /// <see cref="IUIHost"/>
        public void WriteError(string message, params object[] args) {
            MeltaLio.Common.Logging.Log.Error("Windows.FileSystem", "Snapshot Error", message, args);
        }

        /// <see cref="IUIHost"/>
        public void WriteHeader(string message, params object[] args) {
            // Headers get no separate level or marker, so in the log they look the same as
            // WriteLine output.
            MeltaLio.Common.Logging.Log.Info("Windows.FileSystem", "info", message, args);
        }

        /// <see cref="IUIHost"/>
        public void WriteLine() {
            // A blank line becomes an empty Info message with no format arguments.
            MeltaLio.Common.Logging.Log.Info("Windows.FileSystem", "info", "");
        }

        /// <see cref="IUIHost"/>
        public void WriteLine(string message, params object[] args) {
            MeltaLio.Common.Logging.Log.Info("Windows.FileSystem", "info", message, args);
        }

        /// <see cref="IUIHost"/>
        public void WriteVerbose(string message, params object[] args) {
            MeltaLio.Common.Logging.Log.Debug("Windows.FileSystem", "debug", message, args);
        }

        /// <see cref="IUIHost"/>
        public void WriteWarning(string message, params object[] args) {
            MeltaLio.Common.Logging.Log.Warning("Windows.FileSystem", "warn", message, args);
        }
    }
}
