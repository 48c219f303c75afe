/*
 * Starts an executable at a fixed path in two ways. Run waits for the process and returns its exit
 * code, while the shell variants launch it and return at once, reporting only whether the start
 * succeeded.
 */
using System;
using System.Diagnostics;
using System.Linq;
using zaldeRia.Setup.Diagnostic;

namespace zaldeRia.Setup.Tools
{
    public class ExternalProcess : IExternalProcess
    {
        private readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger("ExternalProcess");
        private readonly string _path;

        public ExternalProcess(string path)
        {
            _path = path;
        }

        public int Run(params string[] args)
        {
            // Arguments are quoted and joined with spaces, so Run("a b", "c") passes "a b" "c" as
            // two arguments.
            var startInfo = new ProcessStartInfo(_path, string.Join(" ", args.Select(Quote)))
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public bool RunInShell(string commandLine) => TryStart(commandLine, ProcessWindowStyle.Normal);

        public bool RunInShellHidden(string commandLine) => TryStart(commandLine, ProcessWindowStyle.Hidden);

        private bool TryStart(string commandLine, ProcessWindowStyle windowStyle)
        {
            try
            {
                // The handle is released at once without waiting for the process. Process.Start
                // can return null when no new process is started, hence the null-conditional.
                Process.Start(new ProcessStartInfo(_path, commandLine)
                {
                    UseShellExecute = true,
                    WindowStyle = windowStyle
                })?.Dispose();
                return true;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"Unable to start \"{_path}\" with \"{commandLine}\"");
                return false;
            }
        }

        /// <summary>
        /// ApplicationCommandLineArgsProvider also uses this, so both build command lines the same
        /// way.
        /// </summary>
        internal static string Quote(string argument) => "\"" + argument + "\"";
    }
}
