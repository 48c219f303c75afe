/*
 * Derives every per-user location the setup works with from the manifest and the current user's
 * special folders. It also builds the file-system service and the file operations that share it.
 * The product folder nests as local application data, then the company folder, then the manifest's
 * product folder name, then the broker-name hash. The uninstall and launcher paths sit directly in
 * that product folder.
 */
using System;
using System.IO;
using System.Reflection;
using zaldeRia.Setup.Metadata;

namespace zaldeRia.Setup.FileSystem
{
    public class SetupFileSystem : ISetupFileSystem
    {
        public SetupFileSystem(Manifest manifest)
        {
            // SpecialFolderOption.Create creates the folder if it does not exist yet, so a fresh
            // profile still yields a real path instead of an empty string.
            var localDataFolderPath =
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

            CompanyFolderPath = Path.Combine(localDataFolderPath, SetupFileSystemConstants.CompanyFolderName);
            ProductFamilyFolderPath = Path.Combine(CompanyFolderPath, manifest.ProductFolderName);
            ProductFolderPath = Path.Combine(ProductFamilyFolderPath, manifest.ImmutableSimplifiedBrokerNameHash);
            UserDesktopFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.Create);
            UserProgramsFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs, Environment.SpecialFolderOption.Create);

            EntryPath = GetEntryAssemblyLocation();
            UninstallPath = Path.Combine(ProductFolderPath, SetupFileSystemConstants.UninstallFileName);
            LauncherPath = Path.Combine(ProductFolderPath, SetupFileSystemConstants.LauncherFileName);

            Service = new SetupFileSystemService();
            // FileOperations receives the same service instance that is exposed through Service.
            FileOperations = new FileOperations(Service);
        }

        public string CompanyFolderPath { get; }

        public string ProductFamilyFolderPath { get; }

        public string ProductFolderPath { get; }

        public string UserDesktopFolderPath { get; }

        public string UserProgramsFolderPath { get; }

        public string EntryPath { get; }

        public string UninstallPath { get; }

        public string LauncherPath { get; }

        public ISetupFileSystemService Service { get; }

        public IFileOperations FileOperations { get; }

        /// <summary>
        /// Throws when there is no managed entry assembly, as when the code is hosted from
        /// unmanaged code.
        /// </summary>
        private static string GetEntryAssemblyLocation()
        {
            return (Assembly.GetEntryAssembly() ?? throw new InvalidOperationException()).Location;
        }

        /// <summary>
        /// The whole formatted name is lowercased, including the application name and the URL
        /// prefix.
        /// </summary>
        public static string GetSetupFileName(string immutableSimplifiedApplicationName, string urlPrefix)
        {
            return string.Format(SetupFileSystemConstants.SetupFileNameFormat, immutableSimplifiedApplicationName, urlPrefix).ToLowerInvariant();
        }

        public static string GetSetupVersionFileName(string immutableSimplifiedApplicationName, string urlPrefix)
        {
            return string.Format(SetupFileSystemConstants.SetupVersionFileNameFormat, immutableSimplifiedApplicationName, urlPrefix).ToLowerInvariant();
        }
    }
}
