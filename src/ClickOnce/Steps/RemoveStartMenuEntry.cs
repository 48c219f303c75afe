/*
 * Finds and deletes the .appref-ms shortcuts on the user's desktop and in the Programs folder
 * whose content equals the section's shortcut app id, unpinning each from the taskbar first. It
 * then removes the section's support .url file and its suite and product folders under Programs.
 * The result is published through ClickOnceShortcuts, which the uninstaller reads after Execute;
 * before Execute it holds an empty list and false. Shell change notifications are sent for the
 * touched folders so their views refresh.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using zaldeRia.Setup.FileSystem;
using zaldeRia.Setup.Registry;
using zaldeRia.Setup.Shell;
using zaldeRia.Setup.TaskBar;

namespace zaldeRia.Setup.ClickOnce.Steps
{
    class RemoveStartMenuEntry : IUninstallStep
    {
        private readonly ISetupFileSystemService _fileSystemService;
        private readonly string _userDesktopFolderPath;
        private readonly string _userProgramsFolderPath;
        private readonly IUninstallSection _uninstallSection;

        public ClickOnceShortcuts ClickOnceShortcuts { get; private set; } = new ClickOnceShortcuts(new string[0], false);

        public RemoveStartMenuEntry(IUninstallSection uninstallSection, ISetupFileSystem fileSystem)
        {
            _uninstallSection = uninstallSection;

            _userProgramsFolderPath = fileSystem.UserProgramsFolderPath;
            _userDesktopFolderPath = fileSystem.UserDesktopFolderPath;
            _fileSystemService = fileSystem.Service;
        }

        public void Execute()
        {
            var removedShortcutPaths = new List<string>();
            var wasUnpinned = false;

            // Subfolders are searched too. ToArray fixes the list before any file is deleted.
            var clickOnceShortcutPaths = _fileSystemService.SafeEnumerateAllFilesIncludeSubfolders(_userDesktopFolderPath, "*.appref-ms")
                .Concat(_fileSystemService.SafeEnumerateAllFilesIncludeSubfolders(_userProgramsFolderPath, "*.appref-ms"))
                .ToArray();

            foreach (var appRefFile in clickOnceShortcutPaths)
            {
                try
                {
                    // The whole file content must equal the app id exactly. Any difference in
                    // whitespace or line endings means no match.
                    var shortcutAppId = File.ReadAllText(appRefFile);

                    if (!shortcutAppId.Equals(_uninstallSection.ShortcutAppId))
                        continue;

                    var taskBarShortcut = new TaskBarShortcut(appRefFile);
                    // wasUnpinned becomes true when any one of the matching shortcuts is unpinned.
                    if (taskBarShortcut.TryUnpinFromTaskBar())
                    {
                        wasUnpinned = true;
                    }

                    _fileSystemService.DeleteFile(appRefFile, true);
                    ShellMethods.TryNotifyFileDeleted(appRefFile);

                    removedShortcutPaths.Add(appRefFile);
                }
                catch
                {
                }
            }

            // Example: Programs\Suite\Tool.appref-ms is reported as Programs\Suite\Tool.lnk.
            ClickOnceShortcuts = new ClickOnceShortcuts(removedShortcutPaths.Select(str => str.Replace(".appref-ms", SetupFileSystemConstants.LnkExtension)).ToArray(),
                wasUnpinned);

            // Null names become empty, and Path.Combine then returns the parent unchanged. With no
            // folder name, folderPath is the Programs folder itself.
            var folderPath = Path.Combine(_userProgramsFolderPath, _uninstallSection.ShortcutFolderName ?? string.Empty);
            var shortcutSuiteFolder = Path.Combine(folderPath, _uninstallSection.ShortcutSuiteName ?? string.Empty);

            var supportFilePath = Path.Combine(shortcutSuiteFolder, _uninstallSection.SupportShortcutFileName + ".url");
            if (_fileSystemService.ExistsFile(supportFilePath))
            {
                _fileSystemService.DeleteFile(supportFilePath, false);
            }

            // The empty-name check keeps the delete off the Programs folder when no suite name is
            // given.
            if (!string.IsNullOrEmpty(_uninstallSection.ShortcutSuiteName) 
                && _fileSystemService.ExistsFolder(shortcutSuiteFolder))
            {
                _fileSystemService.DeleteFolder(shortcutSuiteFolder, recursive: true);
            }

            // The same check guards against recursively deleting the Programs folder itself.
            if (!string.IsNullOrEmpty(_uninstallSection.ShortcutFolderName)
                && _fileSystemService.ExistsFolder(folderPath))
            {
                _fileSystemService.DeleteFolder(folderPath, recursive: true);
            }

            ShellMethods.TryNotifyDirectoryUpdated(_userDesktopFolderPath);
            ShellMethods.TryNotifyDirectoryUpdated(_userProgramsFolderPath);
            // folderPath may already have been deleted above; the notification is still sent.
            ShellMethods.TryNotifyDirectoryUpdated(folderPath);
        }
    }
}
