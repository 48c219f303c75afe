/*
 * Exposes the fixed folder and file paths the setup works with, from the company folder down to
 * the product folder, plus the services that act on them.
 */
namespace zaldeRia.Setup.FileSystem
{
    public interface ISetupFileSystem
    {
        string CompanyFolderPath { get; }
        string ProductFamilyFolderPath { get; }
        string ProductFolderPath { get; }
        string UserDesktopFolderPath { get; }
        string UserProgramsFolderPath { get; }

        string EntryPath { get; }
        string UninstallPath { get; }
        string LauncherPath { get; }

        ISetupFileSystemService Service { get; }
        IFileOperations FileOperations { get; }
    }
}
