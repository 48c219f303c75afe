/*
 * Holds the process-wide list of log targets; every logger it creates sends each formatted line
 * through Push to all targets registered so far.
 */
using System.Collections.Generic;

namespace zaldeRia.Setup.Diagnostic
{
    public static class SetupLoggerFactory
    {
        private static readonly List<ISetupLoggerTarget> _targets = new List<ISetupLoggerTarget>();

        public static ISetupLogger GetClassLogger(string className) => new SetupLogger(className);

        public static void RegisterTarget(ISetupLoggerTarget target)
        {
            lock (_targets)
            {
                _targets.Add(target);
            }
        }

        internal static void Push(string message)
        {
            // The lock stays held while every target writes, so lines from different threads never
            // interleave; an exception from one target skips the later ones and reaches the
            // logging caller.
            lock (_targets)
            {
                foreach (var target in _targets)
                {
                    target.Push(message);
                }
            }
        }
    }
}
