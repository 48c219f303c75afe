/*
 * Downloads the application's manifest entries into a temp folder, with retries, an optional local
 * alternative source and hash checks. Download filters the entries, loads them onto a shared
 * stack, and runs three ProcessQueue workers in parallel that pop entries, call RestoreEntry and
 * push failed ones back until their attempts run out. RestoreEntry reuses a temp file whose hash
 * matches, else copies from the alternative folder, else downloads a zip, and then copies the file
 * to the entry's other targets. A worker failure ends Download with a SetupException, or with the
 * OperationCanceledException unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.Errors;
using zaldeRia.Setup.Extensions;
using zaldeRia.Setup.FileSystem;
using zaldeRia.Setup.Metadata;
using zaldeRia.Setup.Progress;

namespace zaldeRia.Setup.Web
{
    public class ProductWebClient : IProductWebClient
    {
        private const int DegreeOfParallelism = 3;
        private const int DefaultMaxAttempts = 3;
        private static readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger("ProductWebClient");
        private static readonly TimeSpan _attemptTimeout = TimeSpan.FromMilliseconds(500);
        private readonly bool _alternativeSourceEnabled;
        private readonly string? _alternativeSourceFolder;
        private readonly CancellationToken _cancellationToken;
        private readonly ISetupFileSystemService _fileSystemService;
        private readonly string _outputTempFolder;
        private readonly ISetupWebClient _setupWebClient;
        private ConcurrentStack<DownloadEntry>? _entries;
        private int _maxAttempts = DefaultMaxAttempts;
        private IActionProgress? _progress;
        private string _relativeFolder = string.Empty;
        private string[]? _targets;

        public ProductWebClient(string outputTempFolder, string? alternativeSourceFolder,
            ISetupFileSystemService fileSystemService, ISetupWebClient setupWebClient,
            CancellationToken cancellationToken)
        {
            _outputTempFolder = outputTempFolder;
            _alternativeSourceFolder = alternativeSourceFolder;
            _fileSystemService = fileSystemService;
            _setupWebClient = setupWebClient;
            _cancellationToken = cancellationToken;
            // The alternative source is used only when a non-blank folder was given and already
            // exists at construction time; a folder created later is not picked up.
            _alternativeSourceEnabled = _alternativeSourceFolder != null && !string.IsNullOrWhiteSpace(_alternativeSourceFolder) &&
                                        _fileSystemService.ExistsFolder(_alternativeSourceFolder);
        }

        /// <summary>
        /// Optional filter, set before Download; null leaves the entry list unfiltered.
        /// </summary>
        public void SetDownloadTargets(string[] targets)
        {
            _targets = targets;
        }

        public void Download(Manifest manifest, IActionProgress progress)
        {
            // One instance serves one Download call; a second call throws because progress and the
            // entry stack are already set.
            if (_progress != null || _entries != null)
            {
                throw new InvalidOperationException();
            }

            _progress = progress;
            _relativeFolder = manifest.EntriesRelativeUri;
            // At least three attempts per entry, more when there are more root URLs: with five
            // root URLs each entry gets five attempts.
            _maxAttempts = Math.Max(DefaultMaxAttempts, _setupWebClient.RootUrlsCount);

            _logger.Info("Start to download app files from relative location=" + _relativeFolder);

            var entries = manifest.Entries;

            if (_targets != null)
            {
                // Keeps entries sharing at least one target with the filter, e.g. filter {"a"}
                // keeps an entry targeting {"a","b"}.
                entries = entries.Where(e => e.Targets.Intersect(_targets).Any()).ToArray();
            }

            // Only entries whose platform is Any are restored here; all others never reach the
            // stack.
            _entries = new ConcurrentStack<DownloadEntry>(
                entries
                    .Where(CanRestoreEntry)
                    .Select(entry => new DownloadEntry(entry)));

            var actions = Enumerable.Repeat((Action)ProcessQueue, DegreeOfParallelism).ToArray();

            try
            {
                // Parallel.Invoke waits for all three workers and wraps whatever they throw in one
                // AggregateException.
                Parallel.Invoke(actions);
            }
            catch (AggregateException aggregateException)
            {
                // Only the first inner exception, reduced to its base, decides the reported error;
                // the others are not reported.
                Exception exception = aggregateException.InnerExceptions.Select(ie => ie.GetBaseException()).FirstOrDefault() ?? aggregateException;

                Exception reportException = exception switch
                {
                    OperationCanceledException e => e,
                    SocketException {SocketErrorCode: SocketError.AccessDenied} =>
                        new SetupException(SetupError.UnableToDownloadApplicationFilesDueToAccessDenied, exception),
                    System.Net.WebException => new SetupException(SetupError.UnableToDownloadApplicationFilesDueToPoorConnection, exception),
                    _ => new SetupException(SetupError.UnableToDownloadApplicationFiles, exception),
                };

                _logger.Info(reportException, "Method Download failed.");
                throw reportException;
            }
        }

        private void ProcessQueue()
        {
            if (_entries == null)
            {
                throw new InvalidOperationException();
            }

            // Workers share the stack, so an entry can be retried by a different worker than the
            // one that failed it.
            while (_entries.TryPop(out DownloadEntry entry))
            {
                entry.IncreaseAttempt();

                try
                {
                    // Wait throws OperationCanceledException when the token fires and
                    // AggregateException when the task faults; both land in the catch below.
                    RestoreEntry(entry.ManifestEntry).Wait(_cancellationToken);

                    // Progress advances by the entry's Size only after its files are restored.
                    _progress?.StepWithIncrement(entry.ManifestEntry.Size);
                }
                catch (Exception exception)
                {
                    _logger.Info(exception, $"{exception.Message}; Uri: {entry.ManifestEntry.RelativeUri}");

                    if (exception is AggregateException ae)
                    {
                        _logger.Info(string.Join("; ", ae.Flatten().InnerExceptions.Select(exception => exception.Message)));
                    }

                    // Partly written target files are removed before any retry or rethrow, so the
                    // next attempt starts from nothing.
                    SafeDeleteAllTargets(entry.ManifestEntry);

                    if (exception is OperationCanceledException)
                    {
                        _logger.Info("Operation cancelled");
                        throw;
                    }

                    if (entry.CurrentAttempt >= _maxAttempts)
                    {
                        _logger.Info($"Maximal attempts number ({_maxAttempts}) elapsed; Uri: {entry.ManifestEntry.RelativeUri}");
                        // Throwing ends this worker; the other workers keep going until the stack
                        // empties or they throw too, and Download then reports the failure.
                        throw;
                    }

                    // Pushed back on top, so it is the next entry any worker pops.
                    _entries.Push(entry);

                    Thread.Sleep(_attemptTimeout);
                }
            }
        }

        private Task RestoreEntry(ManifestEntry manifestEntry)
        {
            bool found = false;

            // The default target's temp path holds the file that the other targets are copied
            // from.
            string tempFile = GetTempFullPath(manifestEntry.DefaultTarget);

            string? tempDir = _fileSystemService.GetOrCreateDirectory(tempFile);

            // A temp file left by an earlier run or attempt is reused only when its hash matches;
            // then no download happens.
            if (_fileSystemService.ExistsFile(tempFile) && IsValidHash(tempFile, manifestEntry.Hash))
            {
                _logger.Info("Entry file already exists " + tempFile);
                found = true;
            }

            if (!found)
            {
                // Otherwise stale or partial copies under every target are removed before fetching
                // afresh.
                SafeDeleteAllTargets(manifestEntry);
            }

            if (!found && _alternativeSourceEnabled)
            {
                string altTargetFullPath = GetAlternativeTargetFullPath(manifestEntry.DefaultTarget);

                if (_fileSystemService.ExistsFile(altTargetFullPath) && IsValidHash(altTargetFullPath, manifestEntry.Hash))
                {
                    try
                    {
                        _logger.Info("Trying to copy from an alternative target " + altTargetFullPath + " to the temp " + tempFile);

                        // A failed copy is only logged, and control falls through to the web
                        // download.
                        _fileSystemService.CopyFile(altTargetFullPath, tempFile);

                        found = true;
                    }
                    catch (Exception exception)
                    {
                        _logger.Info(exception, "Error copying from an alternative target " + altTargetFullPath + " to the temp " + tempFile + ". " +
                                                exception.Message);
                    }
                }
            }

            if (found)
            {
                // Reused and copied files skip revalidation here, since their hash was checked
                // above.
                return Task.Factory.StartNew(() => CopyToTargets(tempFile, manifestEntry), _cancellationToken);
            }

            // The zip is unpacked into the temp file's directory and must yield the default target
            // file, which is then checked and copied.
            return _setupWebClient
                .DownloadZip($"{_relativeFolder}/{manifestEntry.RelativeUri}", tempDir, _cancellationToken)
                .Then(_ => ValidateFileAndCopyToTargets(tempFile, manifestEntry));
        }

        private void ValidateFileAndCopyToTargets(string tempFile, ManifestEntry manifestEntry)
        {
            if (!_fileSystemService.ExistsFile(tempFile))
            {
                _logger.Info("Entry file not found. File " + tempFile);
                throw new System.IO.FileNotFoundException("Entry file not found.", tempFile);
            }

            if (!IsValidHash(tempFile, manifestEntry.Hash))
            {
                _logger.Info("Entry file corrupted. File: " + tempFile);
                throw new System.Exception("Entry file corrupted. File: " + tempFile);
            }

            CopyToTargets(tempFile, manifestEntry);
        }

        private void CopyToTargets(string tempFile, ManifestEntry manifestEntry)
        {
            _logger.Info("Copying from temp file " + tempFile + " to all manifest entry targets: " + string.Join("; ", manifestEntry.Targets));

            // Starts at index 1, so Targets[0] gets no copy here; each other target gets its own
            // temp path, with directories created and existing files overwritten.
            for (int i = 1; i < manifestEntry.Targets.Count; i++)
            {
                string targetTempFile = GetTempFullPath(manifestEntry.Targets[i]);

                _fileSystemService.GetOrCreateDirectory(targetTempFile);

                _fileSystemService.CopyFile(tempFile, targetTempFile, overwrite: true);
            }
        }

        private void SafeDeleteAllTargets(ManifestEntry manifestEntry)
        {
            // Checks existence first, so targets that were never written are skipped.
            foreach (string targetTempFullPath in manifestEntry.Targets.Select(GetTempFullPath))
            {
                if (_fileSystemService.ExistsFile(targetTempFullPath))
                {
                    _fileSystemService.DeleteFile(targetTempFullPath);
                }
            }
        }

        private string GetTempFullPath(string targetRelativeUri)
        {
            return Path.Combine(_outputTempFolder, targetRelativeUri);
        }

        private string GetAlternativeTargetFullPath(string targetRelativeUri)
        {
            if (_alternativeSourceFolder == null)
            {
                throw new InvalidOperationException();
            }

            return Path.Combine(_alternativeSourceFolder, targetRelativeUri);
        }

        /// <summary>
        /// Compares case-insensitively, so hashes differing only in letter case match; any error
        /// reading or hashing the file counts as a mismatch.
        /// </summary>
        private static bool IsValidHash(string file, string expectedHash)
        {
            try
            {
                var hash = HashingService.ComputeFileHash(file);
                return hash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception exception)
            {
                _logger.Warn("Error validating file hash. " + exception.Message);
                return false;
            }
        }

        private static bool CanRestoreEntry(ManifestEntry manifestEntry)
        {
            return manifestEntry.Platform == ManifestEntryPlatform.Any;
        }
    }
}
