/*
 * Returns the latest detected .NET version as a DotNetVersion.
 */
namespace zaldeRia.Setup.Statistics
{
    public interface IDotNetVersionsDetector
    {
        DotNetVersion GetLatestVersion();
    }
}
