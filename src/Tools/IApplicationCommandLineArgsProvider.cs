/*
 * Supplies the application's arguments both as an array and as one command-line string.
 */
namespace zaldeRia.Setup.Tools
{
    public interface IApplicationCommandLineArgsProvider
    {
        string[] GetArgs();
        string GetCommandLine();
    }
}
