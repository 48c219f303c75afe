/*
 * Turns a level, message and optional exception into one timestamped line tagged with the class
 * name, then hands it to SetupLoggerFactory, which passes it to every registered target.
 */
using System;
using System.Threading.Tasks;

namespace zaldeRia.Setup.Diagnostic
{
    public class SetupLogger : ISetupLogger
    {
        private readonly string _className;

        public SetupLogger(string className)
        {
            _className = className;
        }

        public void Info(string message) => Write("INFO", message, null);

        public void Info(Exception exception, string message = null) => Write("INFO", message, exception);

        public void Warn(string message) => Write("WARN", message, null);

        public void Warn(Exception exception, string message = null) => Write("WARN", message, exception);

        public void Error(string header) => Write("ERROR", header, null);

        public void Error(Exception exception, string header = null) => Write("ERROR", header, exception);

        /// <summary>
        /// Runs synchronously: it logs exactly like Error and returns a task that has already
        /// completed.
        /// </summary>
        public Task ErrorAsync(string header)
        {
            Error(header);
            return Task.CompletedTask;
        }

        private void Write(string level, string message, Exception exception)
        {
            // A null message leaves nothing after the colon. With an exception, its ToString
            // follows on the next lines, so an error becomes a header line followed by the stack
            // trace.
            SetupLoggerFactory.Push($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {_className}: {message}" +
                                    (exception != null ? Environment.NewLine + exception : string.Empty));
        }
    }
}
