/*
 * Downloads a manifest's runtime files while reporting progress.
 */
using zaldeRia.Setup.Metadata;
using zaldeRia.Setup.Progress;

namespace zaldeRia.Setup.Web
{
    public interface IRuntimeWebClient
    {
        void Download(Manifest manifest, IActionProgress progress);
    }
}
