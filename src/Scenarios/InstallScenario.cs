/*
 * Installs or updates the application. Prepare refuses to go on when a higher version is
 * registered. Run restores the project files under a cancellable progress, registers the
 * uninstaller, launcher and application, and removes a legacy ClickOnce installation. It then
 * rebuilds the shortcuts, clears older versions and installs WebView2 when needed before starting
 * the application.
 */
using System;
using zaldeRia.Setup.ClickOnce;
using zaldeRia.Setup.Engines;
using zaldeRia.Setup.Errors;
using zaldeRia.Setup.Properties;
using zaldeRia.Setup.TaskBar;

namespace zaldeRia.Setup.Scenarios
{
    public class InstallScenario : SetupScenarioBase
    {
        private Version _installedVersion;

        public InstallScenario(ISetupContext setupContext, ISetupEngine setupEngine)
            : base(setupContext, setupEngine)
        {
        }

        public override void Prepare()
        {
            _installedVersion = Context.UninstallSection.DisplayVersion;
            Logger.Info($"Installed version: {_installedVersion?.ToString() ?? "none"}");

            // Only a strictly higher installed version stops setup; the same version, a lower one
            // or none goes on. The SetupException reaches the engine's Execute, which returns its
            // error.
            if (_installedVersion != null && _installedVersion > Context.Manifest.GetVersion())
            {
                throw new SetupException(SetupError.HigherVersionInstalled);
            }
        }

        public override void Run()
        {
            var manifest = Context.Manifest;
            var fileSystem = Context.FileSystem;

            TaskBarShortcut.TryFixLegacyShortcutNames(manifest.ImmutableSimplifiedApplicationName, manifest.ImmutableSimplifiedBrokerNameHash);

            // Cancel is allowed only while the project is restored; the finally turns it off even
            // when the restore throws or is cancelled, so no later step can be cancelled through
            // the engine.
            Engine.EnableCancel();
            try
            {
                RestoreProjectWithProgress(_installedVersion);
            }
            finally
            {
                Engine.DisableCancel();
            }

            RestoreUninstaller();
            RestoreLauncher();
            SetIsNetworkDeployed();
            RemoveApplicationRegistration();
            RegisterApplication();

            var clickOnceSection = ClickOnceUninstaller.FindUninstallSection(manifest.ClickOnceAssemblyName);
            if (clickOnceSection != null)
            {
                Logger.Info("Removing the legacy ClickOnce installation");
                new ClickOnceUninstaller(fileSystem).Uninstall(clickOnceSection, out var clickOnceShortcuts);
                // Each shortcut the ClickOnce uninstall removed is passed to SafeRestoreShortcut
                // in turn.
                foreach (var shortcutPath in clickOnceShortcuts.RemovedShortcutPaths)
                {
                    SafeRestoreShortcut(shortcutPath);
                }
            }

            foreach (var folderPath in new[] { fileSystem.UserDesktopFolderPath, fileSystem.UserProgramsFolderPath })
            {
                // Each shortcut path removed from the desktop and programs folders is handed to
                // SafeRestoreShortcut.
                foreach (var shortcutPath in SafeRemoveAllShortcuts(folderPath))
                {
                    SafeRestoreShortcut(shortcutPath);
                }
            }

            SafeRenameExistingLegacyShortcut(fileSystem.UserDesktopFolderPath);
            // The programs folder can be missing (under Mono its path is empty): then there is nothing to create in.
            if (fileSystem.Service.ExistsFolder(fileSystem.UserProgramsFolderPath))
            {
                SafeCreateDefaultShortcut(fileSystem.UserProgramsFolderPath);
            }

            TaskBarShortcut.TryFixPinned(manifest.ImmutableSimplifiedApplicationName, manifest.ImmutableSimplifiedBrokerNameHash);
            SafeRemovePreviousVersions();

            ComponentInstallationResult webView2Result;
            // The progress is disposed before the result is checked, so the completing step ends
            // before a restart launch or the application start.
            using (var progress = Engine.CreateProgress(SetupStrings.Action_Completing))
            {
                webView2Result = DownloadAndInstallWebView2IfNeeded(progress);
            }

            if (webView2Result == ComponentInstallationResult.Error)
            {
                // An Error result is only logged; setup goes on and can still succeed.
                Logger.Warn("WebView2 could not be installed; setup goes on without it");
            }

            if (webView2Result == ComponentInstallationResult.RestartRequired)
            {
                // With RestartRequired the restart launch is offered and the application is not
                // started.
                ShowRestartLaunch();
                return;
            }

            RunApplicationIfNeeded();
        }
    }
}
