/*
 * Downloads a zip from a relative URI into a folder. The hash and the progress reporter are
 * optional; the cancellation token is required.
 */
using zaldeRia.Setup.Progress;
using System.Threading;
using System.Threading.Tasks;

namespace zaldeRia.Setup.Web
{
    public interface ISetupWebClient
    {
        int RootUrlsCount { get; }
        Task DownloadZip(string relativeUri, string targetFolder, CancellationToken cancellationToken, string hash = null, IActionProgress actionProgress = null);
    }
}
