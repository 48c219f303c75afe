/*
 * Immutable record of a detected .NET version: its text, an optional release key and a
 * 4.8-or-higher flag.
 */
namespace zaldeRia.Setup.Statistics;

public class DotNetVersion
{
    public DotNetVersion(string version, int? releaseKey = null, bool is48OrHigher = false)
    {
        Version = version;
        ReleaseKey = releaseKey;
        Is48OrHigher = is48OrHigher;
    }

    public string Version { get; }
    public int? ReleaseKey { get; }
    public bool Is48OrHigher { get; }
}
