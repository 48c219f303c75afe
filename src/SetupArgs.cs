/*
 * Turns command-line arguments into three setup options: silent mode, logging, and a log output
 * path read from the argument after its key. Keys match case-insensitively after trimming spaces,
 * slashes and dashes, so "/S", "-silent" and "--log-output-path" all match.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using zaldeRia.Setup.Diagnostic;

namespace zaldeRia.Setup
{
    public class SetupArgs
    {
        // constructor

        public SetupArgs(string[] args, ISetupLogger logger)
        {
            int index;
            IsSilent = ContainsAny(args, out index, "s", "silent");
            IsLoggingEnabled = ContainsAny(args, out index, "l", "logs");
            // When the key is the last argument, ElementAtOrDefault returns null, so LogOutputPath
            // stays null; the following argument is taken as-is even if it is itself a key.
            LogOutputPath = ContainsAny(args, out index, "log-output-path")
                ? args.ElementAtOrDefault(index + 1)
                : null;
        }

        // properties

        public bool IsSilent { get; }
        public bool IsLoggingEnabled { get; }
        public string? LogOutputPath { get; }

        // private static

        private static bool ContainsAny(string[] args, out int index, params string[] possibleKeys)
        {
            index = -1;

            foreach (var arg in args)
            {
                if (string.IsNullOrWhiteSpace(arg)) continue;

                string normalized = arg.Trim(' ', '/', '-');

                if (possibleKeys.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                {
                    index = Array.IndexOf(args, arg);

                    return true;
                }
            }

            return false;
        }
    }
}
