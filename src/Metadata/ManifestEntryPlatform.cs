/*
 * Lists the platforms a manifest entry can have. Any is the only member, so it is also the default
 * value.
 */
namespace zaldeRia.Setup.Metadata
{
    public enum ManifestEntryPlatform
    {
        Any
    }
}
