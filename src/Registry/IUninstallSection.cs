/*
 * Describes an application's uninstall registry entry as typed properties and gives access to the
 * underlying key. Most property names follow the standard Windows uninstall values, such as
 * DisplayName, UninstallString and NoModify. ExeFilePath, LauncherFilePath and the shortcut names
 * are extra.
 */
using Microsoft.Win32;
using System;

namespace zaldeRia.Setup.Registry
{
    public interface IUninstallSection : IRegistrySection
    {
        string ExeFilePath { get; set; }
        string LauncherFilePath { get; set; }

        string DisplayIcon { get; set; }
        string DisplayName { get; set; }
        Version DisplayVersion { get; set; }
        int EstimatedSize { get; set; }
        string UninstallString { get; set; }
        string QuietUninstallString { get; set; }
        string Publisher { get; set; }
        string AboutLink { get; set; }
        string HelpLink { get; set; }
        string UrlUpdateInfo { get; set; }
        bool NoModify { get; set; }
        bool NoRepair { get; set; }
        string InstallLocation { get; set; }
        DateTime InstallDate { get; set; }
        string ShortcutFolderName { get; set; }
        string ShortcutSuiteName { get; set; }
        string ShortcutFileName { get; set; }
        string SupportShortcutFileName { get; set; }
        string ShortcutAppId { get; set; }

        /// <summary>
        /// RegistryKey implements IDisposable.
        /// </summary>
        RegistryKey OpenRegistryKey();
    }
}
