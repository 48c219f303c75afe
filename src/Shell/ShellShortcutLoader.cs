/*
 * Loads a shortcut file into a ShellShortcut. It returns null when the path isn't an existing file
 * with the shortcut extension, or when loading throws. Each call creates its own link object, so
 * returned shortcuts share no state.
 */
using System;
using System.IO;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.FileSystem;

namespace zaldeRia.Setup.Shell
{
    public class ShellShortcutLoader : IShellShortcutLoader
    {
        private readonly ISetupFileSystemService _fileSystemService;
        private readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger("ShellShortcutLoader");

        public ShellShortcutLoader(ISetupFileSystemService fileSystemService)
        {
            _fileSystemService = fileSystemService;
        }

        public IShellShortcut Load(string path)
        {
            if (!IsShortcutFileExists(path))
            {
                return null;
            }

            _logger.Info($"Trying to load {nameof(ShellShortcut)} from {path}");

            try
            {
                IShellLinkW link = (IShellLinkW)new ShellLink();

                var shellShortcut = new ShellShortcut(link);
                shellShortcut.Load(path);
                _logger.Info($"{nameof(ShellShortcut)} from {path} successfully loaded");
                return shellShortcut;
            }
            catch (Exception e)
            {
                // Load failures are logged as warnings and end in the same null result as a
                // missing file.
                _logger.Warn(e, $"Unable to load {nameof(ShellShortcut)}");
            }

            return null;
        }

        private bool IsShortcutFileExists(string path)
        {
            // The extension check ignores case, so any casing of the shortcut extension matches.
            return _fileSystemService.ExistsFile(path) && string.Equals(Path.GetExtension(path), SetupFileSystemConstants.LnkExtension, StringComparison.OrdinalIgnoreCase);
        }
    }
}
