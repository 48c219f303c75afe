/*
 * Holds the naming rules that setup code shares: setup file names, executable and config names,
 * fixed file names, platform tags and the patterns for version folders.
 */
namespace zaldeRia.Setup.FileSystem
{
    public static class SetupFileSystemConstants
    {
        public const string CompanyFolderName = "Teldalio";

        /// <summary>
        /// With arguments a and b this gives a-b-setup.exe. The version format is that same name
        /// with SetupVersionFileNameExtension added.
        /// </summary>
        public const string SetupFileNameFormat = "{0}-{1}-setup.exe";
        public const string SetupVersionFileNameExtension = ".version";
        public const string SetupVersionFileNameFormat = "{0}-{1}-setup.exe.version";

        public const string ExeFileFormat = "{0}.exe";
        public const string ExeConfigFileFormat = "{0}.dll.config";

        public const string IconFile = "icon.ico";
        public const string WindowIcoFile = "window.ico";
        public const string UninstallFileName = "uninstall.exe";
        public const string LauncherFileName = "launcher.exe";

        public const string X64 = "x64";
        public const string X86 = "x86";

        public const string LnkExtension = ".lnk";

        public const string ProductVersionFolderPrefix = "app_";
        public const string ProductVersionFolderFormat = "app_{0}";
        public const string ProductVersionFolderFormatRegex = @"app_\d+.\d+.\d+.\d+";
        public const string ProductVersionFolderSearchPattern = "app_*";

        public const string ProductVersionTempFolderPrefix = "_apptemp_";
        public const string ProductVersionTempFolderFormat = "_apptemp_{0}";
        public const string ProductVersionTempFolderSearchPattern = "_apptemp_*";
    }
}
