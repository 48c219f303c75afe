/*
 * Puts file and folder operations behind one interface so setup code can query, create, move,
 * copy, delete and enumerate paths. Both delete calls return a bool and take a throwOnError flag
 * that defaults to false.
 */
using System.Collections.Generic;
using System.IO;

namespace zaldeRia.Setup.FileSystem
{
    public interface ISetupFileSystemService
    {
        System.Version GetFileVersion(string path);

        bool ExistsFolder(string path);
        bool ExistsFile(string path);
        /// <summary>
        /// FileStream is IDisposable, so the caller gets an open stream that it has to close.
        /// </summary>
        FileStream CreateFile(string path);
        void CreateFolder(string path);
        void MoveFolder(string sourcePath, string targetPath, bool overwrite);
        /// <summary>
        /// Unlike MoveFolder, this takes throwOnError, and the flag has no default, so every caller
        /// must pass it.
        /// </summary>
        void MoveFile(string sourcePath, string targetPath, bool overwrite, bool throwOnError);
        void CopyFile(string sourcePath, string targetPath, bool overwrite = false);
        bool DeleteFile(string path, bool throwOnError = false);
        bool DeleteFolder(string path, bool recursive, bool throwOnError = false);

        string GetOrCreateDirectory(string targetPath);

        IEnumerable<string> EnumerateFiles(string folderPath, string searchPattern, SearchOption searchOption);
        IEnumerable<string> SafeEnumerateAllFilesIncludeSubfolders(string folderPath, string searchPattern);
        IEnumerable<string> EnumerateDirectories(string folderPath, string searchPattern, SearchOption searchOption);
    }
}
