/*
 * Writes a shell shortcut file through the IShellLinkW interface of a ShellLink object. The
 * constructor fixes the shortcut's file path and target. Description, icon, working directory and
 * arguments are optional properties, and SafeSave applies each non-null one before saving to
 * FilePath. Blank paths throw InvalidOperationException, while failures in the link calls are only
 * logged.
 */
using System;
using zaldeRia.Setup.Diagnostic;

namespace zaldeRia.Setup.Shell
{
    public class ShellLinkBuilder
    {
        private static readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger("ShellLinkBuilder");


        public ShellLinkBuilder(string filePath, string targetPath, string targetArguments = null)
        {
            FilePath = filePath;
            TargetPath = targetPath;
            TargetArguments = targetArguments;
        }

        public string FilePath { get; }

        public string TargetPath { get; }

        public string TargetArguments { get; set; }

        public string Description { get; set; }

        public string IconLocation { get; set; }

        public string WorkingDirectory { get; set; }

        public void SafeSave()
        {
            if (string.IsNullOrWhiteSpace(FilePath))
            {
                throw new InvalidOperationException();
            }

            if (string.IsNullOrWhiteSpace(TargetPath))
            {
                throw new InvalidOperationException();
            }

            // The checks above sit outside the try, so their exceptions reach the caller; errors
            // from here on do not.
            _logger.Info($"Trying to create link {FilePath} with Target {TargetPath}");

            try
            {
                IShellLinkW link = (IShellLinkW)new ShellLink();
                link.SetPath(TargetPath);

                if (TargetArguments != null)
                {
                    link.SetArguments(TargetArguments);
                }

                if (Description != null)
                {
                    link.SetDescription(Description);
                }

                if (IconLocation != null)
                {
                    // Icon index 0 picks the first icon in the file named by IconLocation.
                    link.SetIconLocation(IconLocation, 0);
                }

                if (WorkingDirectory != null)
                {
                    link.SetWorkingDirectory(WorkingDirectory);
                }

                link.Save(FilePath, false);
                _logger.Info($"link {FilePath} successfully created");
            }
            catch (System.Exception e)
            {
                // The caller gets no signal of a failed save; only the log records it.
                _logger.Error(e, null);
            }
        }
    }
}
