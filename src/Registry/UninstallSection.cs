/*
 * Mirrors one per-user entry under the Windows Uninstall registry path as a set of properties.
 * Both constructors build the subkey path through UninstallSectionBuilder and call Reload at once,
 * so a new object already reflects the registry and Exists tells whether the key was there.
 * Callers then change properties and call Write, which creates or opens the key under
 * HKEY_CURRENT_USER and stores the properties that are set; if any write fails the whole key is
 * removed and the exception is rethrown. Remove deletes the key tree, and OpenRegistryKey hands
 * out a writable key that the caller must dispose.
 */
using System;
using Microsoft.Win32;
using zaldeRia.Setup.Diagnostic;

namespace zaldeRia.Setup.Registry
{
    public class UninstallSection : IUninstallSection, IRegistrySection
    {
        /// <summary>
        /// Path relative to HKEY_CURRENT_USER: the Uninstall path, a backslash and the section
        /// name.
        /// </summary>
        private readonly string _sectionSubKey;

        /// <summary>
        /// Shared root for every instance; all reads, writes and deletes are relative to it.
        /// </summary>
        private static readonly RegistryKey _currentUserRegistryKey = global::Microsoft.Win32.Registry.CurrentUser;

        /// <summary>
        /// The section name is appended unchanged after the Uninstall path.
        /// </summary>
        public UninstallSection(string sectionName)
        {
            _sectionSubKey = UninstallSectionBuilder.GetRelativeToBaseSectionPath(sectionName);
            Reload();
        }

        /// <summary>
        /// The section name becomes application name, underscore, hash, as built by
        /// UninstallSectionBuilder.GetSectionName.
        /// </summary>
        public UninstallSection(string immutableSimplifiedApplicationName, string immutableSimplifiedBrokerNameHash)
        {
            _sectionSubKey =
                UninstallSectionBuilder.GetRelativeToBaseSectionPath(immutableSimplifiedApplicationName,
                    immutableSimplifiedBrokerNameHash);
            Reload();
        }

        /// <summary>
        /// Set by Reload from the key's presence, set to true after Write finishes every value, and
        /// cleared by Remove.
        /// </summary>
        public bool Exists { get; private set; }

        public string ExeFilePath { get; set; }

        public string LauncherFilePath { get; set; }

        public string DisplayIcon { get; set; }

        public string DisplayName { get; set; }

        public Version DisplayVersion { get; set; }

        /// <summary>
        /// Held in bytes but stored in kilobytes: 5,000,000 bytes are written as 4882 (integer
        /// division) and read back as 4,999,168.
        /// </summary>
        public int EstimatedSize { get; set; }

        public string UninstallString { get; set; }

        public string QuietUninstallString { get; set; }

        public string Publisher { get; set; }

        public string HelpLink { get; set; }

        public string AboutLink { get; set; }

        public string UrlUpdateInfo { get; set; }

        public bool NoModify { get; set; }

        public bool NoRepair { get; set; }

        public string InstallLocation { get; set; }

        /// <summary>
        /// DateTime.MinValue means no date; only the calendar date survives a round trip through
        /// the registry.
        /// </summary>
        public DateTime InstallDate { get; set; }

        public string ShortcutFolderName { get; set; }
        public string ShortcutSuiteName { get; set; }
        public string ShortcutFileName { get; set; }
        public string SupportShortcutFileName { get; set; }
        public string ShortcutAppId { get; set; }

        public void Write()
        {
            try
            {
                // Opens the key if it exists or creates it, and throws instead of returning null;
                // disposing it at the end of the block closes the handle.
                using (var writableSubKey = _currentUserRegistryKey.CreateWritableSubKey(_sectionSubKey))

                {
                    // Null properties are skipped, so a value already in the registry stays
                    // untouched; setting a string property to null does not remove it.
                    if (DisplayIcon != null)
                    {
                        writableSubKey.SetString(UninstallSectionBuilder.DisplayIconKey, DisplayIcon);
                    }
                    if (DisplayName != null)
                    {
                        writableSubKey.SetString(UninstallSectionBuilder.DisplayNameKey, DisplayName);
                    }
                    if (ExeFilePath != null)
                    {
                        writableSubKey.SetString(UninstallSectionBuilder.ExeFilePathKey, ExeFilePath);
                    }
                    if (LauncherFilePath != null)
                    {
                        writableSubKey.SetString(UninstallSectionBuilder.LauncherFilePathKey, LauncherFilePath);
                    }

                    if (DisplayVersion != null)
                    {
                        writableSubKey.SetVersion(UninstallSectionBuilder.DisplayVersionKey, DisplayVersion);
                    }

                    // Zero or negative sizes are not written; sizes under 1024 bytes, such as
                    // 1000, are written as 0.
                    if (EstimatedSize > 0)
                    {
                        writableSubKey.SetInt(UninstallSectionBuilder.EstimatedSizeKey, EstimatedSize / 1024);
                    }

                    if (UninstallString != null)
                    {
                        writableSubKey.SetString(UninstallSectionBuilder.UninstallStringKey, UninstallString);
                    }

                    if (QuietUninstallString != null)
                    {
                        writableSubKey.SetString(UninstallSectionBuilder.QuietUninstallStringKey, QuietUninstallString);
                    }

                    if (Publisher != null)
                    {
                        writableSubKey.SetString(UninstallSectionBuilder.PublisherKey, Publisher);
                    }

                    // Unlike the properties above, blank or whitespace links delete the stored
                    // value, so after Write the registry matches these properties; passing false
                    // keeps DeleteValue from throwing when the value is absent.
                    if (!string.IsNullOrWhiteSpace(HelpLink))
                    {
                        writableSubKey.SetString(UninstallSectionBuilder.HelpLinkKey, HelpLink);
                    }
                    else
                    {
                        writableSubKey.DeleteValue(UninstallSectionBuilder.HelpLinkKey, false);
                    }

                    if (!string.IsNullOrWhiteSpace(AboutLink))
                    {
                        writableSubKey.SetString(UninstallSectionBuilder.AboutLinkKey, AboutLink);
                    }
                    else
                    {
                        writableSubKey.DeleteValue(UninstallSectionBuilder.AboutLinkKey, false);
                    }

                    if (!string.IsNullOrWhiteSpace(UrlUpdateInfo))
                    {
                        writableSubKey.SetString(UninstallSectionBuilder.UrlUpdateInfoKey, UrlUpdateInfo);
                    }
                    else
                    {
                        writableSubKey.DeleteValue(UninstallSectionBuilder.UrlUpdateInfoKey, false);
                    }

                    // True is stored as DWord 1, while false removes the value instead of storing
                    // 0; a reader then sees false either way.
                    if (NoModify)
                    {
                        writableSubKey.SetBool(UninstallSectionBuilder.NoModifyKey, NoModify);
                    }
                    else
                    {
                        writableSubKey.DeleteValue(UninstallSectionBuilder.NoModifyKey, false);
                    }

                    if (NoRepair)
                    {
                        writableSubKey.SetBool(UninstallSectionBuilder.NoRepairKey, NoRepair);
                    }
                    else
                    {
                        writableSubKey.DeleteValue(UninstallSectionBuilder.NoRepairKey, false);
                    }

                    if (InstallLocation != null)
                    {
                        writableSubKey.SetString(UninstallSectionBuilder.InstallLocationKey, InstallLocation);
                    }

                    // The default MinValue is skipped, so an existing stored date stays.
                    if (InstallDate > DateTime.MinValue)
                    {
                        writableSubKey.SetDate(UninstallSectionBuilder.InstallDateKey, InstallDate);
                    }

                    if (ShortcutFolderName != null)
                    {
                        writableSubKey.SetString(UninstallSectionBuilder.ShortcutFolderNameKey, ShortcutFolderName);
                    }

                    if (ShortcutSuiteName != null)
                    {
                        writableSubKey.SetString(UninstallSectionBuilder.ShortcutSuiteNameKey, ShortcutSuiteName);
                    }

                    if (ShortcutFileName != null)
                    {
                        writableSubKey.SetString(UninstallSectionBuilder.ShortcutFileNameKey, ShortcutFileName);
                    }

                    if (SupportShortcutFileName != null)
                    {
                        writableSubKey.SetString(UninstallSectionBuilder.SupportShortcutFileNameKey, SupportShortcutFileName);
                    }

                    if (ShortcutAppId != null)
                    {
                        writableSubKey.SetString(UninstallSectionBuilder.ShortcutAppIdKey, ShortcutAppId);
                    }

                    // Reached only after every value was written, so an exception leaves Exists as
                    // it was before Remove runs.
                    Exists = true;
                }
            }
            catch (Exception)
            {
                // Remove deletes the entire section tree, including values that existed before
                // this Write; since Remove swallows its own errors, the exception rethrown is the
                // original write failure.
                Remove();
                throw;
            }
        }

        public void Remove()
        {
            // DeleteSubKeyTreeSafely logs and swallows failures, so Exists becomes false whether
            // or not the key was actually removed.
            _currentUserRegistryKey.DeleteSubKeyTreeSafely(_sectionSubKey);
            Exists = false;
        }

        public void Reload()
        {
            // OpenSubKey opens read-only and returns null when the section is missing, which
            // ReloadInternal treats as not existing.
            using (RegistryKey registryKey = _currentUserRegistryKey.OpenSubKey(_sectionSubKey))
                ReloadInternal(registryKey);
        }

        /// <summary>
        /// Opens for writing; returns null when the section is missing, and the caller owns and
        /// disposes the returned key.
        /// </summary>
        public RegistryKey OpenRegistryKey() =>
            _currentUserRegistryKey.OpenSubKey(_sectionSubKey, true);

        private void ReloadInternal(RegistryKey registryKey)
        {
            // Every property is reset first, so values missing from the registry or of the wrong
            // kind end up at their defaults rather than keeping stale data from an earlier load.
            DisplayIcon = null;
            DisplayName = null;
            DisplayVersion = null;
            EstimatedSize = 0;
            UninstallString = null;
            QuietUninstallString = null;
            Publisher = null;
            HelpLink = null;
            AboutLink = null;
            UrlUpdateInfo = null;
            NoModify = false;
            NoRepair = false;
            InstallLocation = null;
            InstallDate = DateTime.MinValue;
            ShortcutFolderName = null;
            ShortcutSuiteName = null;
            ShortcutFileName = null;
            SupportShortcutFileName = null;
            ShortcutAppId = null;
            ExeFilePath = null;
            LauncherFilePath = null;
            // A missing key leaves all defaults in place and marks the section as absent.
            if (registryKey == null)
            {
                Exists = false;
                return;
            }
            Exists = true;
            // Each TryGet only succeeds for a value of the expected registry kind, so a value of
            // any other kind keeps the default set above.
            if (registryKey.TryGetString(UninstallSectionBuilder.DisplayIconKey, out string displayIcon))
            {
                DisplayIcon = displayIcon;
            }
            if (registryKey.TryGetString(UninstallSectionBuilder.ExeFilePathKey, out string exeFilePath))
            {
                ExeFilePath = exeFilePath;
            }
            if (registryKey.TryGetString(UninstallSectionBuilder.LauncherFilePathKey, out string launcherFilePath))
            {
                LauncherFilePath = launcherFilePath;
            }
            if (registryKey.TryGetString(UninstallSectionBuilder.DisplayNameKey, out string displayName))
            {
                DisplayName = displayName;
            }
            // Version text that Version.TryParse rejects leaves DisplayVersion null.
            if (registryKey.TryGetVersion(UninstallSectionBuilder.DisplayVersionKey, out Version displayVersion))
            {
                DisplayVersion = displayVersion;
            }
            if (registryKey.TryGetInt(UninstallSectionBuilder.EstimatedSizeKey, out int estimatedSizeInKb))
            {
                // Converts the stored kilobytes back to bytes, for example 4882 becomes 4,999,168.
                EstimatedSize = estimatedSizeInKb * 1024;
            }
            if (registryKey.TryGetString(UninstallSectionBuilder.UninstallStringKey, out string uninstallString))
            {
                UninstallString = uninstallString;
            }
            if (registryKey.TryGetString(UninstallSectionBuilder.QuietUninstallStringKey,
                out string quietUninstallString))
            {
                QuietUninstallString = quietUninstallString;
            }
            if (registryKey.TryGetString(UninstallSectionBuilder.PublisherKey, out string publisher))
            {
                Publisher = publisher;
            }
            if (registryKey.TryGetString(UninstallSectionBuilder.HelpLinkKey, out string helpLink))
            {
                HelpLink = helpLink;
            }
            if (registryKey.TryGetString(UninstallSectionBuilder.AboutLinkKey, out string aboutLink))
            {
                AboutLink = aboutLink;
            }
            if (registryKey.TryGetString(UninstallSectionBuilder.UrlUpdateInfoKey, out string urlUpdateInfo))
            {
                UrlUpdateInfo = urlUpdateInfo;
            }
            // Any non-zero DWord reads as true; a missing value leaves false.
            if (registryKey.TryGetBool(UninstallSectionBuilder.NoModifyKey, out bool noModify))
            {
                NoModify = noModify;
            }
            if (registryKey.TryGetBool(UninstallSectionBuilder.NoRepairKey, out bool noRepair))
            {
                NoRepair = noRepair;
            }
            if (registryKey.TryGetString(UninstallSectionBuilder.InstallLocationKey, out string installLocation))
            {
                InstallLocation = installLocation;
            }
            // Only yyyyMMdd text parses; any other format leaves InstallDate at MinValue.
            if (registryKey.TryGetDate(UninstallSectionBuilder.InstallDateKey, out DateTime installDate))
            {
                InstallDate = installDate;
            }

            // The shortcut values follow the same rule: a missing value or a non-String value
            // leaves null.
            if (registryKey.TryGetString(UninstallSectionBuilder.ShortcutFolderNameKey, out string shortcutFolderName))
            {
                ShortcutFolderName = shortcutFolderName;
            }
            if (registryKey.TryGetString(UninstallSectionBuilder.ShortcutSuiteNameKey, out string shortcutSuiteName))
            {
                ShortcutSuiteName = shortcutSuiteName;
            }
            if (registryKey.TryGetString(UninstallSectionBuilder.ShortcutFileNameKey, out string shortcutFileName))
            {
                ShortcutFileName = shortcutFileName;
            }

            if (registryKey.TryGetString(UninstallSectionBuilder.SupportShortcutFileNameKey, out string supportShortcutFileName))
            {
                SupportShortcutFileName = supportShortcutFileName;
            }

            if (registryKey.TryGetString(UninstallSectionBuilder.ShortcutAppIdKey, out string shortcutAppId))
            {
                ShortcutAppId = shortcutAppId;
            }

            
        }
    }
}
