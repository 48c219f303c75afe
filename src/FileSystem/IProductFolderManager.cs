/*
 * Resolves the product's version folders: their paths, the executable and config paths inside
 * them, which versions exist, which one is the default, and their removal. Regular and temporary
 * version folders have parallel calls. Removal takes a throwOnError flag that each caller must
 * choose.
 */
using System;
using System.Text.RegularExpressions;

namespace zaldeRia.Setup.FileSystem
{
    public interface IProductFolderManager
    {
        string ProductFolderPath { get; }
        string ExeFilePath { get; }
        string LauncherFilePath { get; }
        string ExeFileName { get; }
        string ExeConfigFileName { get; }

        Regex AnyVersionDesktopShortcutPathRegex { get; }

        bool CheckVersionExists(Version version);
        Version GetDefaultVersion();
        Version[] GetExistingVersions();
        Version[] GetExistingVersionsTemp();
        string GetExePath(Version version);
        string GetExeConfigPath(Version version);
        string GetFolderPath(Version version);
        string GetTempFolderPath(Version version);
        void RemoveVersion(Version version, bool throwOnError);
        void RemoveVersionTemp(Version version, bool throwOnError);
    }
}
