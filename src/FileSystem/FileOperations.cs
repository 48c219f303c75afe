/*
 * Copies, moves and deletes version folders through the injected file-system service, and logs the
 * start and outcome of each operation. Delete and move report failure as a false result. The copy
 * walks the source tree itself by recursion and lets any exception from the service reach the
 * caller.
 */
using System.IO;
using zaldeRia.Setup.Diagnostic;

namespace zaldeRia.Setup.FileSystem
{
    public class FileOperations : IFileOperations
    {
        private readonly ISetupFileSystemService _setupFileSystemService;
        private readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger("FileOperations");

        public FileOperations(ISetupFileSystemService setupFileSystemService)
        {
            _setupFileSystemService = setupFileSystemService;
        }
        
        
        /// <summary>
        /// Returns the service's result unchanged; the log line only mirrors it, so callers must
        /// check the returned flag.
        /// </summary>
        public bool TryDeleteFolder(string folder)
        {
            _logger.Info("Start to delete temp folder");
            var operationResult = _setupFileSystemService.DeleteFolder(folder, true, false);
            _logger.Info(operationResult ? "Temp folder successfully deleted" : "Temp folder deletion failed");

            return operationResult;
        }

		public bool TryToMoveFolder(string tempVersionFolder, string newVersionFolder)
        {
            _logger.Info("Start to move files from temp folder");
            // Only IOException is turned into a false result; any other exception from the move
            // reaches the caller.
            try
            {
                _setupFileSystemService.MoveFolder(tempVersionFolder, newVersionFolder, false);
                _logger.Info("Files successfully moved");
            }
            catch (IOException)
            {
                _logger.Info("Files moving failed");
                return false;
            }

            return true;
        }

		public void CopyFolder(string tempVersionFolder, string newVersionFolder)
        {
            _logger.Info("Start to make a deep copy of files from temp folder");
            CopyFolderInternal(tempVersionFolder, newVersionFolder);
            _logger.Info("Files successfully copied");
        }

        /// <summary>
        /// Depth-first copy: the target folder is created first so the file copies have somewhere
        /// to land. Then each top-level file is copied under its own name, and each subfolder is
        /// handled by recursing with the target joined to the subfolder's last path segment, so
        /// origin\sub maps to target\sub.
        /// </summary>
        private void CopyFolderInternal(string originFolder, string targetFolder)
        {
            _setupFileSystemService.CreateFolder(targetFolder);

            foreach (var file in _setupFileSystemService.EnumerateFiles(originFolder, "*.*", SearchOption.TopDirectoryOnly))
            {
                var fileName = Path.GetFileName(file);
                var targetFile = Path.Combine(targetFolder, fileName);
                _setupFileSystemService.CopyFile(file, targetFile, true);
            }

            foreach (var directory in _setupFileSystemService.EnumerateDirectories(originFolder, "*.*", SearchOption.TopDirectoryOnly))
            {
                var directoryName = Path.GetFileName(directory);
                var targetDirectory = Path.Combine(targetFolder, directoryName);
                CopyFolderInternal(directory, targetDirectory);
            }
        }
    }
}
