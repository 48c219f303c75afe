/*
 * Returns the command-line arguments as an array, through an interface instead of a static call.
 */
namespace zaldeRia.Setup.Tools
{
    public interface IEnvironmentWrapper
    {
        string[] GetCommandLineArgs();
    }
}
