/*
 * Downloads the WebView2 installer from the manifest's URL into a randomly named .exe in the temp
 * folder and returns its path, and Dispose deletes that file. Download progress is reported to the
 * action progress as byte counts while the bar is indeterminate.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.Progress;

namespace zaldeRia.Setup.WebView2
{
    public class WebView2InstallerWebMicrosoftProvider : IWebView2InstallerProvider
    {
        private static readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger(nameof(WebView2InstallerWebMicrosoftProvider));

        private readonly ISetupContext _context;
        private string _installerPath;

        public WebView2InstallerWebMicrosoftProvider(ISetupContext context)
        {
            _context = context;
        }

        public string GetInstallerPath(CancellationToken cancellationToken, IActionProgress actionProgress)
        {
            var url = _context.Manifest.WebView2Url;
            // The path is kept in a field so Dispose can remove the file. A second call replaces
            // it, so only the latest download is deleted.
            _installerPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".exe");

            _logger.Info($"{nameof(GetInstallerPath)}. Downloading '{url}' to '{_installerPath}'.");

            actionProgress.SetIndeterminate(true);
            using (var httpClient = new HttpClient())
            using (var response = httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).Result)
            {
                // A non-success status throws before any file is created.
                response.EnsureSuccessStatusCode();

                using (var downloadStream = response.Content.ReadAsStreamAsync().Result)
                using (var fileStream = _context.FileSystem.Service.CreateFile(_installerPath))
                {
                    var buffer = new byte[81920];
                    int bytesRead;
                    while ((bytesRead = downloadStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        // Cancellation is checked after each read, before that chunk is written.
                        cancellationToken.ThrowIfCancellationRequested();
                        fileStream.Write(buffer, 0, bytesRead);
                        actionProgress.StepWithIncrement(bytesRead);
                    }
                }
            }
            actionProgress.SetIndeterminate(false);

            _logger.Info($"{nameof(GetInstallerPath)}. Downloaded '{_installerPath}'.");

            return _installerPath;
        }

        public void Dispose()
        {
            // There is nothing to delete if no download started or if the file is already gone.
            if (_installerPath != null && _context.FileSystem.Service.ExistsFile(_installerPath))
            {
                _context.FileSystem.Service.DeleteFile(_installerPath);
            }
        }
    }
}
