/*
 * Folder operations: copy a version folder, and delete or move one, with delete and move reporting
 * success as a bool.
 */
namespace zaldeRia.Setup.FileSystem
{
    public interface IFileOperations
    {
        void CopyFolder(string tempVersionFolder, string newVersionFolder);

        bool TryDeleteFolder(string folder);

        bool TryToMoveFolder(string tempVersionFolder, string newVersionFolder);
    }
}
