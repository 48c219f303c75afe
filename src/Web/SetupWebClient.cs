/*
 * Downloads setup payloads over HTTP and unpacks them into a target folder. DownloadZip clears any
 * stale temp file and asks the root-URL service to run the download against a root URL. The
 * response is streamed to the temp file with progress reporting; then an optional hash is checked,
 * the file is unzipped into the folder and the temp file is deleted. DownloadTextStatic is a
 * separate synchronous path that fetches a text resource through HttpWebRequest and returns it
 * decoded as UTF-8. Download errors are logged, with nested and aggregated exception details, and
 * rethrown wrapped with the URI.
 */
namespace zaldeRia.Setup.Web
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using zaldeRia.Setup.Diagnostic;
    using zaldeRia.Setup.Extensions;
    using zaldeRia.Setup.FileSystem;
    using zaldeRia.Setup.Progress;
    using zaldeRia.Setup.Tools;

    public class SetupWebClient : ISetupWebClient
    {
        private static readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger(nameof(SetupWebClient));

        /// <summary>
        /// Built from the root URLs given to the constructor; it supplies the root URL for each
        /// download and the count exposed by RootUrlsCount.
        /// </summary>
        private readonly IBestRootUrlService _bestRootUrlService;
        private readonly ISetupFileSystemService _fileSystemService;
        /// <summary>
        /// Shares the same file system service as the download path, so unzipped files go through
        /// the same abstraction.
        /// </summary>
        private readonly IZipAlgorithm _zipAlgorithm;

        public SetupWebClient(string[] installerRootUrls, ISetupFileSystemService fileSystemService)
        {
            _fileSystemService = fileSystemService;
            _bestRootUrlService = new BestRootUrlService(installerRootUrls);
            _zipAlgorithm = new ZipAlgorithm(_fileSystemService);
        }

        public int RootUrlsCount => _bestRootUrlService.RootUrlsCount;

        public Task DownloadZip(
            string relativeUri,
            string targetFolder,
            CancellationToken cancellationToken,
            string hash,
            IActionProgress actionProgress)
        {
            // Slashes become underscores so the temp name is a single file directly in
            // targetFolder, e.g. "packages/app.zip" gives "packages_app.zip.tmp".
            var fileName = $"{relativeUri.Replace('/', '_')}.tmp";
            var tempTargetFile = Path.Combine(targetFolder, fileName);

            // A temp file left from an earlier run is removed first so CreateFile starts empty; if
            // it can't be deleted, the exception is thrown before any download starts.
            if (_fileSystemService.ExistsFile(tempTargetFile))
            {
                _fileSystemService.DeleteFile(tempTargetFile, throwOnError: true);
            }

            // The unzip step is chained after the download task; the discarded lambda parameter
            // shows that the download's result itself is not used.
            return _bestRootUrlService
                .ExecuteWithBestRootUrl(rootUrl => DownloadFileWithoutValidation(
                    rootUrl,
                    relativeUri,
                    tempTargetFile,
                    cancellationToken,
                    actionProgress))
                .Then(_ => UnzipAndClear(targetFolder, tempTargetFile, hash));
        }

        /// <summary>
        /// Static and synchronous, independent of any instance state; the response, stream and
        /// reader are all disposed before returning, and non-200 responses have already thrown
        /// inside GetResponse.
        /// </summary>
        public static string DownloadTextStatic(string rootUri, string relativeUri)
        {
            using (var response = GetResponse(rootUri, relativeUri))
            using (var stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    throw new WebException($"Response error: \"{relativeUri}\"");
                }

                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private void UnzipAndClear(string targetFolder, string tempTargetFile, string expectedHash)
        {
            // A null hash skips verification; the comparison ignores case, so "AB12" matches
            // "ab12". On a mismatch the temp file stays on disk and the exception stops the unzip.
            if (expectedHash != null)
            {
                var actualHash = HashingService.ComputeFileHash(tempTargetFile);
                if (!expectedHash.Equals(actualHash, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Info("Self-contained corrupted. File: " + tempTargetFile);
                    throw new Exception("Self-contained corrupted. File: " + tempTargetFile);
                }
            }

            _logger.Info("Start to unzip file " + tempTargetFile);
            // The temp file is deleted only after Decode returns, so a failed unzip leaves it in
            // place for the next DownloadZip call to remove.
            _zipAlgorithm.Decode(tempTargetFile, targetFolder);
            _logger.Info("File " + tempTargetFile + " successfully unzipped");
            // A failure to delete the temp file after a successful unzip is only logged; the
            // method still returns normally.
            try
            {
                _fileSystemService.DeleteFile(tempTargetFile, throwOnError: true);
            }
            catch (Exception exception)
            {
                _logger.Warn(exception, "Unable to delete temporary file " + tempTargetFile);
            }
        }

        private Task DownloadFileWithoutValidation(string rootUrl, string relativeUri, string targetFile,
            CancellationToken cancellationToken, IActionProgress actionProgress = null)
        {
            // SaveToFile runs as a continuation whether the download faulted or not, which is why
            // it inspects task.Exception itself; the token only cancels the continuation if
            // cancellation comes before it is scheduled.
            return DownloadFileInternal(rootUrl, relativeUri, cancellationToken)
                .ContinueWith(task => SaveToFile(task, targetFile, actionProgress), cancellationToken);
        }

        private Task<Stream> DownloadFileInternal(string rootUrl, string relativeUri, CancellationToken cancellationToken)
        {
            var absoluteUri = AbsoluteUri(rootUrl, relativeUri);

            _logger.Info($"Start to download file {absoluteUri}");

            // A new HttpClient is created for each download and disposed in the continuation's
            // finally once the stream result has been taken.
            var httpClient = new HttpClient();

            return httpClient.GetStreamAsync(absoluteUri).ContinueWith(streamTask =>
            {
                try
                {
                    return GetDownloadStream(streamTask, absoluteUri);
                }
                finally
                {
                    httpClient.Dispose();
                }
            }, cancellationToken);
        }

        private Stream GetDownloadStream(Task<Stream> downloadTask, string absoluteUri)
        {
            // A faulted task's Exception is an AggregateException; it is logged with its nested
            // details and rethrown as a new Exception that wraps the innermost cause and names the
            // URI.
            var e = downloadTask.Exception;
            if (e == null)
            {
                return downloadTask.Result.NotNull("downloadTask.Result == null");
            }

            _logger.Warn(e, $"Error while trying to download {absoluteUri}");
            TryLogExtraInformation(e, "base");
            var baseException = e.GetBaseException();
            throw new Exception($"Error during downloading {absoluteUri}", baseException);
        }

        private void SaveToFile(Task<Stream> task, string targetFile, IActionProgress actionProgress)
        {
            // Reached when GetDownloadStream threw; GetBaseException follows the inner chain, so
            // the innermost network error is rewrapped with the target path.
            if (task.Exception != null)
            {
                var baseException = task.Exception.GetBaseException();
                throw new Exception($"Error during downloading file to {targetFile}", baseException);
            }

            // Path.GetDirectoryName returns null for a root path, in which case no folder is
            // created.
            var targetDirectoryPath = Path.GetDirectoryName(targetFile);
            if (targetDirectoryPath != null && !_fileSystemService.ExistsFolder(targetDirectoryPath))
            {
                _fileSystemService.CreateFolder(targetDirectoryPath);
            }

            using (var downloadStream = task.Result.NotNull("downloadTask.Result == null"))
            using (var fileStream = _fileSystemService.CreateFile(targetFile))
            {
                // Reads up to 81920 bytes at a time; each chunk is written and then reported by
                // its byte count, so progress totals the bytes received, e.g. a 200000-byte body
                // read in full chunks reports 81920, 81920 and 36160.
                var buffer = new byte[81920];
                int bytesRead;
                while ((bytesRead = downloadStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    fileStream.Write(buffer, 0, bytesRead);

                    if (actionProgress != null)
                    {
                        actionProgress.StepWithIncrement(bytesRead);
                    }
                }

                // Forces the data to disk before the hash check and unzip read the file back.
                fileStream.Flush(flushToDisk: true);
                _logger.Info($"File successfully downloaded to {targetFile}");
            }
        }

        /// <summary>
        /// Returns an open response that the caller must dispose; on any failure the response, if
        /// one was obtained, is closed and the exception rethrown after logging.
        /// </summary>
        private static HttpWebResponse GetResponse(string rootUrl, string relativeUri)
        {
            var request = GetRequest(rootUrl, relativeUri);

            HttpWebResponse response = null;

            _logger.Info($"Sending request to {request.RequestUri}");

            try
            {
                // Request will be sent to the remote resource when calling this method.
                response = (HttpWebResponse)request.GetResponse();

                _logger.Info($"Got response from {response.ResponseUri} with StatusCode={response.StatusCode}");

                // Any status other than 200 is rejected, even another 2xx such as 204; the D
                // format prints the numeric code, e.g. "(code: 204)".
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new WebException($"Response error: \"{relativeUri}\" (code: {response.StatusCode:D})");
                }
            }
            catch (Exception exception)
            {
                _logger.Warn(exception);

                if (response != null)
                {
                    response.Close();
                }

                throw;
            }

            return response;
        }

        private static HttpWebRequest GetRequest(string rootUrl, string relativeUri)
        {
            return (HttpWebRequest)WebRequest.Create(AbsoluteUri(rootUrl, relativeUri));
        }

        /// <summary>
        /// The relative path is joined to the root through the Combine extension; new Uri throws if
        /// rootUri is not an absolute URI.
        /// </summary>
        private static string AbsoluteUri(string rootUri, string relativeUri) =>
            new Uri(rootUri).Combine(relativeUri).AbsoluteUri;

        /// <summary>
        /// Logs the message and, for HTTP protocol errors carrying a response, the status code and
        /// description. An AggregateException recurses into each inner item and stops there; any
        /// other exception follows InnerException. The prefix records the path, e.g.
        /// "base-&gt;AggregatedItem(123)-&gt;InnerException(456)". Exceptions raised while logging
        /// are logged and swallowed.
        /// </summary>
        private void TryLogExtraInformation(Exception e, string comment)
        {
            try
            {
                _logger.Info($"{comment}|Exception.Message: {e.Message}");

                if (e is WebException we && we.Status == WebExceptionStatus.ProtocolError && we.Response != null)
                {
                    _logger.Info($"{comment}|Status code: {((HttpWebResponse)(we.Response)).StatusCode}");
                    _logger.Info($"{comment}|Status description: {((HttpWebResponse)(we.Response)).StatusDescription}");
                }

                if (e is AggregateException ae)
                {
                    foreach (Exception item in ae.InnerExceptions)
                    {
                        TryLogExtraInformation(item, $"{comment}->AggregatedItem({item.GetHashCode()})");
                    }

                    return;
                }

                if (e.InnerException == null)
                {
                    return;
                }

                _logger.Info("Processing InnerException");
                TryLogExtraInformation(e.InnerException, $"{comment}->InnerException({e.InnerException.GetHashCode()})");
            }
            catch (Exception exception)
            {
                _logger.Warn(exception, exception.Message);
            }
        }
    }
}
