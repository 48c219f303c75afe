/*
 * Wraps System.IO.Compression to extract an archive into a folder and to build archives from a
 * file list or a whole folder tree, creating folders and files through the setup file system
 * service. Each public method runs its work through RunLoggingFailure, which logs any exception
 * with the operation name and rethrows it. The returned code is therefore 0 whenever a method
 * returns normally.
 */
using System;
using System.IO;
using System.IO.Compression;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.FileSystem;

namespace zaldeRia.Setup.Tools
{
    public class ZipAlgorithm : IZipAlgorithm
    {
        private const int Success = 0;

        private readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger("ZipAlgorithm");
        private readonly ISetupFileSystemService _fileSystemService;

        public ZipAlgorithm(ISetupFileSystemService fileSystemService)
        {
            _fileSystemService = fileSystemService;
        }

        public int Decode(string archiveFilePath, string outputDirectory)
        {
            return RunLoggingFailure(() =>
            {
                using (var archive = ZipFile.OpenRead(archiveFilePath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Entry names use forward slashes. A name ending in '/' is a folder entry
                        // with no data, so only the folder is created for it.
                        var targetPath = Path.Combine(outputDirectory, entry.FullName);
                        if (entry.FullName.EndsWith("/"))
                        {
                            _fileSystemService.CreateFolder(targetPath);
                            continue;
                        }

                        // ExtractToFile does not create missing folders, so the target path goes
                        // through the service first. The true argument overwrites an existing
                        // file.
                        _fileSystemService.GetOrCreateDirectory(targetPath);
                        entry.ExtractToFile(targetPath, true);
                    }
                }
            }, "decode " + archiveFilePath);
        }

        public int Encode(string archiveFilePath, ZipCompressionLevel compressionLevel, params string[] inputFiles)
        {
            return RunLoggingFailure(() =>
            {
                using (var archive = CreateArchive(archiveFilePath))
                {
                    foreach (var inputFile in inputFiles)
                    {
                        // Entries are flat: only each input's file name is kept, so the inputs'
                        // folder structure is dropped.
                        archive.CreateEntryFromFile(inputFile, Path.GetFileName(inputFile), ToCompressionLevel(compressionLevel));
                    }
                }
            }, "encode " + archiveFilePath);
        }

        public int EncodeDirectoryContent(string archiveFilePath, ZipCompressionLevel compressionLevel, string directoryPath)
        {
            return RunLoggingFailure(() =>
            {
                // Normalizes the root to a full path ending in one separator, so C:\data and
                // C:\data\ both give C:\data\ and the substring below starts right after it.
                var rootPath = Path.GetFullPath(directoryPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                using (var archive = CreateArchive(archiveFilePath))
                {
                    foreach (var file in _fileSystemService.EnumerateFiles(rootPath, "*", SearchOption.AllDirectories))
                    {
                        // Entry names are relative paths with forward slashes, so
                        // C:\data\sub\a.txt becomes sub/a.txt.
                        var entryName = Path.GetFullPath(file).Substring(rootPath.Length).Replace(Path.DirectorySeparatorChar, '/');
                        archive.CreateEntryFromFile(file, entryName, ToCompressionLevel(compressionLevel));
                    }
                }
            }, "encode " + directoryPath);
        }

        private ZipArchive CreateArchive(string archiveFilePath)
        {
            _fileSystemService.GetOrCreateDirectory(Path.GetFullPath(archiveFilePath));
            // The archive takes ownership of the created stream and disposes it together with
            // itself.
            return new ZipArchive(_fileSystemService.CreateFile(archiveFilePath), ZipArchiveMode.Create);
        }

        private static CompressionLevel ToCompressionLevel(ZipCompressionLevel compressionLevel)
        {
            // Any value other than Store or Fastest, including values outside the enum, maps to
            // Optimal.
            return compressionLevel switch
            {
                ZipCompressionLevel.Store => CompressionLevel.NoCompression,
                ZipCompressionLevel.Fastest => CompressionLevel.Fastest,
                _ => CompressionLevel.Optimal
            };
        }

        private int RunLoggingFailure(Action action, string operation)
        {
            try
            {
                action();
                return Success;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Unable to " + operation);
                throw;
            }
        }
    }
}
