/*
 * Supplies the process's arguments without the leading program entry that
 * Environment.GetCommandLineArgs puts first, and can rejoin them into one command line.
 */
using System.Linq;

namespace zaldeRia.Setup.Tools
{
    public class ApplicationCommandLineArgsProvider : IApplicationCommandLineArgsProvider
    {
        private readonly IEnvironmentWrapper _environmentWrapper;

        public ApplicationCommandLineArgsProvider(IEnvironmentWrapper environmentWrapper)
        {
            _environmentWrapper = environmentWrapper;
        }

        public string[] GetArgs() => _environmentWrapper.GetCommandLineArgs().Skip(1).ToArray();

        /// <summary>
        /// Each argument is quoted before joining, so the arguments a and b c become "a" "b c".
        /// </summary>
        public string GetCommandLine() => string.Join(" ", GetArgs().Select(ExternalProcess.Quote));
    }
}
