/*
 * Holds the value names and path rules for uninstall entries kept under HKEY_CURRENT_USER. The
 * value names are internal constants that UninstallSection uses for both reading and writing, so
 * renaming one leaves values stored under the old name unread. A section path is the Uninstall
 * path plus a section name made of the application name, an underscore and the broker name hash.
 */
using Microsoft.Win32;

namespace zaldeRia.Setup.Registry
{
    public static class UninstallSectionBuilder
    {
        internal const string ExeFilePathKey = "ExeFilePath";
        internal const string LauncherFilePathKey = "LauncherFilePath";
        internal const string DisplayIconKey = "DisplayIcon";
        internal const string DisplayNameKey = "DisplayName";
        internal const string DisplayVersionKey = "DisplayVersion";
        internal const string EstimatedSizeKey = "EstimatedSize";
        internal const string UninstallStringKey = "UninstallString";
        internal const string QuietUninstallStringKey = "QuietUninstallString";
        internal const string PublisherKey = "Publisher";
        internal const string HelpLinkKey = "HelpLink";
        /// <summary>
        /// The About link is stored under URLInfoAbout, a name that differs from its constant and
        /// property.
        /// </summary>
        internal const string AboutLinkKey = "URLInfoAbout";
        internal const string NoModifyKey = "NoModify";
        internal const string NoRepairKey = "NoRepair";
        internal const string InstallLocationKey = "InstallLocation";
        internal const string InstallDateKey = "InstallDate";
        internal const string ShortcutFolderNameKey = "ShortcutFolderName";
        internal const string ShortcutSuiteNameKey = "ShortcutSuiteName";
        internal const string ShortcutFileNameKey = "ShortcutFileName";
        internal const string ShortcutAppIdKey = "ShortcutAppId";
        internal const string SupportShortcutFileNameKey = "SupportShortcutFileName";
        internal const string UrlUpdateInfoKey = "UrlUpdateInfo";

        /// <summary>
        /// Relative to a root key; GetFullSectionPath prefixes it with the CurrentUser root's name.
        /// </summary>
        public const string UninstallRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Example: "App" and "h1" give "App_h1"; the parts are joined without any checks or
        /// escaping.
        /// </summary>
        public static string GetSectionName(string immutableSimplifiedApplicationName, string immutableSimplifiedBrokerNameHash) =>
            immutableSimplifiedApplicationName + "_" + immutableSimplifiedBrokerNameHash;

        public static string GetRelativeToBaseSectionPath(string immutableSimplifiedApplicationName, string immutableSimplifiedBrokerNameHash) =>
            UninstallRegistryPath + @"\" + GetSectionName(immutableSimplifiedApplicationName, immutableSimplifiedBrokerNameHash);

        public static string GetRelativeToBaseSectionPath(string sectionName) => UninstallRegistryPath + @"\" + sectionName;


        /// <summary>
        /// Example: "App" and "h1" give
        /// HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\App_h1.
        /// </summary>
        public static string GetFullSectionPath(string immutableSimplifiedApplicationName, string immutableSimplifiedBrokerNameHash) =>
            global::Microsoft.Win32.Registry.CurrentUser.Name + @"\" + GetRelativeToBaseSectionPath(immutableSimplifiedApplicationName, immutableSimplifiedBrokerNameHash);


        /// <summary>
        /// Public access to the ExeFilePath value name, whose constant is internal to this
        /// assembly.
        /// </summary>
        public static string GetExeFilePathKey() => ExeFilePathKey;
    }
}
