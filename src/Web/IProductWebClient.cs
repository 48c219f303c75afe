/*
 * Downloads a manifest's product files while reporting progress. Download targets are set
 * separately as a string array.
 */
using zaldeRia.Setup.Metadata;
using zaldeRia.Setup.Progress;

namespace zaldeRia.Setup.Web
{
    public interface IProductWebClient
    {
        void Download(Manifest manifest, IActionProgress progress);
        void SetDownloadTargets(string[] targets);
    }
}
