/*
 * Puts System.IO calls behind ISetupFileSystemService so setup code reaches the disk through one
 * service. For moves, overwrite deletes an existing target first. With throwOnError false, a
 * failed move or delete becomes a logged warning, and deletes then return false. The recursive
 * listing walks folders itself and skips those it cannot read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using zaldeRia.Setup.Diagnostic;

namespace zaldeRia.Setup.FileSystem
{
    public class SetupFileSystemService : ISetupFileSystemService
    {
        private readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger("SetupFileSystemService");

        public Version GetFileVersion(string path)
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(path);
            // An empty or missing FileVersion string gives null; otherwise the numeric parts are
            // used, not the text of the string.
            if (string.IsNullOrWhiteSpace(versionInfo.FileVersion))
            {
                return null;
            }

            return new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
        }

        public bool ExistsFolder(string path) => Directory.Exists(path);

        public bool ExistsFile(string path) => File.Exists(path);

        public FileStream CreateFile(string path) => File.Create(path);

        public void CreateFolder(string path) => Directory.CreateDirectory(path);

        public void MoveFolder(string sourcePath, string targetPath, bool overwrite)
        {
            // With overwrite, the existing target folder and everything in it are deleted before
            // the move; without it an IOException is thrown before anything changes.
            if (Directory.Exists(targetPath))
            {
                if (!overwrite)
                {
                    throw new IOException($"Target folder \"{targetPath}\" already exists");
                }

                Directory.Delete(targetPath, true);
            }

            Directory.Move(sourcePath, targetPath);
        }

        public void MoveFile(string sourcePath, string targetPath, bool overwrite, bool throwOnError)
        {
            try
            {
                if (File.Exists(targetPath))
                {
                    if (!overwrite)
                    {
                        throw new IOException($"Target file \"{targetPath}\" already exists");
                    }

                    File.Delete(targetPath);
                }

                File.Move(sourcePath, targetPath);
            }
            catch (Exception exception) when (!throwOnError)
            {
                _logger.Warn(exception, $"Unable to move file \"{sourcePath}\" to \"{targetPath}\"");
            }
        }

        /// <summary>
        /// With overwrite false, File.Copy throws when the target already exists.
        /// </summary>
        public void CopyFile(string sourcePath, string targetPath, bool overwrite) => File.Copy(sourcePath, targetPath, overwrite);

        public bool DeleteFile(string path, bool throwOnError)
        {
            try
            {
                File.Delete(path);
                // File.Delete does not throw for a file that isn't there, so that case also
                // returns true.
                return true;
            }
            catch (Exception exception) when (!throwOnError)
            {
                _logger.Warn(exception, $"Unable to delete file \"{path}\"");
                return false;
            }
        }

        public bool DeleteFolder(string path, bool recursive, bool throwOnError)
        {
            try
            {
                Directory.Delete(path, recursive);
                return true;
            }
            catch (Exception exception) when (!throwOnError)
            {
                _logger.Warn(exception, $"Unable to delete folder \"{path}\"");
                return false;
            }
        }

        /// <summary>
        /// Creates and returns the folder that contains targetPath, not targetPath itself: for
        /// C:\a\b\f.txt it creates C:\a\b.
        /// </summary>
        public string GetOrCreateDirectory(string targetPath)
        {
            var folder = Path.GetDirectoryName(targetPath);
            Directory.CreateDirectory(folder);
            return folder;
        }

        public IEnumerable<string> EnumerateFiles(string folderPath, string searchPattern, SearchOption searchOption) =>
            Directory.EnumerateFiles(folderPath, searchPattern, searchOption);

        /// <summary>
        /// Walks depth-first with an explicit stack and collects into a list before returning. A
        /// folder that fails to list is logged and skipped while the others go on; if its files
        /// were read but its subfolders failed, those files stay in the result.
        /// </summary>
        public IEnumerable<string> SafeEnumerateAllFilesIncludeSubfolders(string folderPath, string searchPattern)
        {
            var files = new List<string>();
            var folders = new Stack<string>();
            folders.Push(folderPath);

            while (folders.Count > 0)
            {
                var folder = folders.Pop();
                try
                {
                    files.AddRange(Directory.GetFiles(folder, searchPattern));
                    foreach (var subfolder in Directory.GetDirectories(folder))
                    {
                        folders.Push(subfolder);
                    }
                }
                catch (Exception exception)
                {
                    _logger.Warn(exception, $"Unable to enumerate folder \"{folder}\"");
                }
            }

            return files;
        }

        public IEnumerable<string> EnumerateDirectories(string folderPath, string searchPattern, SearchOption searchOption) =>
            Directory.EnumerateDirectories(folderPath, searchPattern, searchOption);
    }
}
