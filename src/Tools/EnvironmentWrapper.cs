/*
 * Passes Environment.GetCommandLineArgs through an interface so callers can be given other
 * arguments.
 */
using System;

namespace zaldeRia.Setup.Tools
{
    public class EnvironmentWrapper : IEnvironmentWrapper
    {
        public string[] GetCommandLineArgs() => Environment.GetCommandLineArgs();
    }
}
