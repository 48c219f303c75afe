/*
 * Downloads the runtime archive for one platform into an output folder, retrying on failure.
 * Download sets the attempt limit and calls DownloadInternal, which runs AttemptDownload and on
 * error either rethrows, converts the error, or logs, waits 500 ms and calls itself again. The
 * attempt counter lives on the instance, so each recursion sees the count of all attempts so far.
 */
using System;
using System.Threading;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.Errors;
using zaldeRia.Setup.Metadata;
using zaldeRia.Setup.Progress;
using zaldeRia.Setup.FileSystem;

namespace zaldeRia.Setup.Web
{
    public class RuntimeWebClient : IRuntimeWebClient
    {
        private const int DefaultMaxAttempts = 3;
        private static readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger("RuntimeWebClient");
        private static readonly TimeSpan _attemptTimeout = TimeSpan.FromMilliseconds(500);
        private readonly CancellationToken _cancellationToken;
        private readonly string _outputFolder;
        private readonly string _platform;
        private readonly ISetupWebClient _setupWebClient;
        private int _currentAttempt;
        private int _maxAttempts = DefaultMaxAttempts;

        public RuntimeWebClient(string outputFolder, string platform, ISetupWebClient setupWebClient, CancellationToken cancellationToken)
        {
            _outputFolder = outputFolder;
            _platform = platform;
            _setupWebClient = setupWebClient;
            _cancellationToken = cancellationToken;
        }

        public void Download(Manifest manifest, IActionProgress progress)
        {
            // Same limit as the product client: at least three, or one per root URL when there are
            // more.
            _maxAttempts = Math.Max(DefaultMaxAttempts, _setupWebClient.RootUrlsCount);

            DownloadInternal(manifest, progress);
        }

        private void DownloadInternal(Manifest manifest, IActionProgress progress)
        {
            try
            {
                AttemptDownload(manifest, progress);
            }
            catch (SetupException)
            {
                // A SetupException from the download passes up unchanged and is never retried.
                throw;
            }
            catch (Exception exception)
            {
                if (exception is OperationCanceledException)
                {
                    _logger.Info("Operation cancelled");
                    throw;
                }

                // After cancellation, any other error is raised as an OperationCanceledException
                // carrying its message.
                if (_cancellationToken.IsCancellationRequested)
                {
                    _logger.Info("Operation cancelled");
                    throw new OperationCanceledException(exception.Message);
                }

                // With the default limit of 3, the third failure lands here and ends the retries
                // with a SetupException wrapping the innermost exception.
                if (_currentAttempt >= _maxAttempts)
                {
                    _logger.Info(exception, "Error while trying to download Runtime files.");
                    var exceptionBase = exception.GetBaseException();
                    _logger.Info(exceptionBase, null);
                    throw new SetupException(SetupError.UnableToDownloadApplicationFiles, exceptionBase);
                }

                _logger.Info(exception, "Warn while trying to download Runtime files.");
                
                TryLogExtraInformation(exception, "base");

                Thread.Sleep(_attemptTimeout);

                // Recursion depth is bounded by the attempt limit, since each call raises the
                // counter before trying.
                DownloadInternal(manifest, progress);
            }
        }

        /// <summary>
        /// Logs message, source and stack trace, then walks every inner exception of an
        /// AggregateException, or else the single InnerException, labelling each by its path, e.g.
        /// base-&gt;InnerException(hash). A logging failure is only warned about, never thrown.
        /// </summary>
        private void TryLogExtraInformation(Exception e, string comment)
        {
            try
            {
                _logger.Info($"{comment}|Exception.Message: {e.Message}");
                _logger.Info($"{comment}|Exception.Source: {e.Source}");
                _logger.Info($"{comment}|Exception.StackTrace: {e.StackTrace}");
                
                if (e is AggregateException aggregateException)
                {
                    foreach (var innerAggregateException in aggregateException.InnerExceptions)
                    {
                        TryLogExtraInformation(innerAggregateException, $"{comment}->AggregatedItem({innerAggregateException.GetHashCode()})");
                    }
                }
                else if (e.InnerException is not null)
                {
                    _logger.Info("Processing InnerException");
                    TryLogExtraInformation(e.InnerException, $"{comment}->InnerException({e.InnerException.GetHashCode()})");
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, ex.Message);
            }
        }

        private void AttemptDownload(Manifest manifest, IActionProgress progress)
        {
            Interlocked.Increment(ref _currentAttempt);

            // Any platform other than the X64 constant gets the x86 source.
            var manifestEntry = _platform == SetupFileSystemConstants.X64 ? manifest.SourceX64 : manifest.SourceX86;

            _logger.Info($"Attempt #{_currentAttempt} to download Runtime Files from: {manifestEntry.RelativeUri}.");

            // Progress is passed only on the first attempt, so a retry does not report progress a
            // second time.
            IActionProgress? progressParameter = _currentAttempt == 1 ? progress : null;

            // The expected hash goes to DownloadZip with the path, and Wait turns a faulted task
            // into an AggregateException handled by DownloadInternal.
            _setupWebClient
                .DownloadZip(manifestEntry.RelativeUri, _outputFolder, _cancellationToken, manifestEntry.Hash, progressParameter)
                .Wait(_cancellationToken);

            _logger.Info($"Attempt #{_currentAttempt} to download Runtime Files completed successfully.");
        }
    }
}
