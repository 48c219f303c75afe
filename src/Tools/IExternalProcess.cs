/*
 * Runs an external process with arguments and returns an int, or runs a command line in the shell
 * and returns a bool.
 */
namespace zaldeRia.Setup.Tools
{
    public interface IExternalProcess
    {
        int Run(params string[] args);
        bool RunInShell(string commandLine);
    }
}
