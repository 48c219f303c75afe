/*
 * Maps application versions to folders under the per-user product folder and finds which versions
 * are present on disk. Each version lives in its own folder, named from a shared format and the
 * four-component version string, and temp folders follow a parallel naming scheme. Executable and
 * config paths are that folder plus names derived from the manifest's application name. Discovery
 * parses folder names back into versions, and removal deletes a version's folder through the
 * file-system service.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.Errors;
using zaldeRia.Setup.Extensions;
using zaldeRia.Setup.Metadata;

namespace zaldeRia.Setup.FileSystem
{
	public class ProductFolderManager : IProductFolderManager
	{
		readonly ISetupFileSystemService _fileSystemService;
		readonly ISetupLogger _logger;

		readonly string _productFolderPath;

		/// <summary>
		/// The field and file-name assignments must come before the calls to GetExePath and
		/// BuildAnyVersionDesktopShortcutPathRegex, since both read _productFolderPath and
		/// ExeFileName.
		/// </summary>
		public ProductFolderManager(Manifest manifest, ISetupFileSystem fileSystem)
		{
			_logger = SetupLoggerFactory.GetClassLogger(GetType().Name);
			_productFolderPath = fileSystem.ProductFolderPath;
			
			ProductFolderPath = _productFolderPath;
			_fileSystemService = fileSystem.Service;
			ExeFileName = string.Format(SetupFileSystemConstants.ExeFileFormat, manifest.ImmutableSimplifiedApplicationName);
			ExeConfigFileName = string.Format(SetupFileSystemConstants.ExeConfigFileFormat, manifest.ImmutableSimplifiedApplicationName);

			// Points at the executable inside the folder for the version the manifest declares;
			// Manifest.GetVersion throws if that version string does not parse.
			ExeFilePath = GetExePath(manifest.GetVersion());
			LauncherFilePath = Path.Combine(_productFolderPath, SetupFileSystemConstants.LauncherFileName);
			AnyVersionDesktopShortcutPathRegex = BuildAnyVersionDesktopShortcutPathRegex();
		}

		public Regex AnyVersionDesktopShortcutPathRegex { get; }

		public string ProductFolderPath { get; }

		public string ExeFilePath { get; }
		public string LauncherFilePath { get; }

		public string ExeFileName { get; }
		public string ExeConfigFileName { get; }


		public bool CheckVersionExists(Version version)
		{
			if (version == null)
			{
				throw new ArgumentNullException(nameof(version));
			}

			var path = GetFolderPath(version);
			return _fileSystemService.ExistsFolder(path);
		}

		/// <summary>
		/// Reads the file version of the manifest-version executable, or returns null when that
		/// file is absent; GetExistingVersions merges this result into its list.
		/// </summary>
		public Version GetDefaultVersion()
		{
			return !_fileSystemService.ExistsFile(ExeFilePath) ? null : _fileSystemService.GetFileVersion(ExeFilePath);
		}

		public Version[] GetExistingVersions()
		{
			if (!_fileSystemService.ExistsFolder(_productFolderPath))
			{
				return new Version[0];
			}

			// The set drops duplicates, because the default version may equal one parsed from a
			// folder name.
			var versions = new System.Collections.Generic.HashSet<Version>();

			// Enumerates through System.IO directly rather than through the service; folders whose
			// names do not parse yield null and are skipped.
			foreach (var version in Directory.EnumerateDirectories(_productFolderPath, SetupFileSystemConstants.ProductVersionFolderSearchPattern, SearchOption.TopDirectoryOnly)
			    .Select(p => ParseVersionFromFolderPath(p, SetupFileSystemConstants.ProductVersionFolderPrefix)))
			{
				if (version != null)
				{
					versions.Add(version);
				}
			}

			var defaultVersion = GetDefaultVersion();
			if (defaultVersion != null)
			{
				versions.Add(defaultVersion);
			}
			
			return versions.OrderBy(v => v).ToArray();
		}

		/// <summary>
		/// Same discovery for temp folders, but without the set or the default version.
		/// </summary>
		public Version[] GetExistingVersionsTemp()
		{
			if (!_fileSystemService.ExistsFolder(_productFolderPath))
			{
				return new Version[0];
			}

			return Directory.EnumerateDirectories(_productFolderPath, SetupFileSystemConstants.ProductVersionTempFolderSearchPattern, SearchOption.TopDirectoryOnly)
				.Select(p => ParseVersionFromFolderPath(p, SetupFileSystemConstants.ProductVersionTempFolderPrefix)).Where(v => v != null)
				.OrderBy(v => v).ToArray();
		}

		public string GetExePath(Version version)
		{
			if (version == null)
			{
				throw new ArgumentNullException(nameof(version));
			}

			return Path.Combine(GetFolderPath(version), ExeFileName);
		}
		
		public string GetExeConfigPath(Version version)
		{
			if (version == null)
			{
				throw new ArgumentNullException(nameof(version));
			}

			return Path.Combine(GetFolderPath(version), ExeConfigFileName);
		}

		public string GetFolderPath(Version version)
		{
			if (version == null)
			{
				throw new ArgumentNullException(nameof(version));
			}

			return Path.Combine(_productFolderPath, string.Format(SetupFileSystemConstants.ProductVersionFolderFormat, version.FourComponentString()));
		}

		public string GetTempFolderPath(Version version)
		{
			if (version == null)
			{
				throw new ArgumentNullException(nameof(version));
			}
		
			var folderName = string.Format(SetupFileSystemConstants.ProductVersionTempFolderFormat, version.FourComponentString());
			return Path.Combine(_productFolderPath, folderName);
		}

		/// <summary>
		/// A null version throws ArgumentNullException from GetFolderPath before the try block, so
		/// that case is never swallowed. A missing folder counts as success. Any failure while
		/// deleting is logged as a warning and rethrown as SetupException only when throwOnError is
		/// true.
		/// </summary>
		public void RemoveVersion(Version version, bool throwOnError)
        {
            var folder = GetFolderPath(version);

            _logger.Info($"Removing version \"{version.FourComponentString()}\". throwOnError: {throwOnError}");

            try
            {
                if (_fileSystemService.ExistsFolder(folder))
                {
                    _logger.Info(
                        $"Removing version \"{version.FourComponentString()}\" from folder \"{folder}\"");

                    _fileSystemService.DeleteFolder(folder, true, true);

                    _logger.Info($"Version \"{version.FourComponentString()}\" successfully removed");
                }

                _logger.Info($"Removing version \"{version.FourComponentString()}\" completed");
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, null);

                if (throwOnError)
                {
                    throw new SetupException(SetupError.UnableToRemoveApplicationFiles, ex);
                }
            }
        }

        /// <summary>
        /// Unlike RemoveVersion, this method catches no failures; throwOnError is only forwarded to
        /// the service's delete call.
        /// </summary>
        public void RemoveVersionTemp(Version version, bool throwOnError)
        {
            var folder = GetTempFolderPath(version);
            if (_fileSystemService.ExistsFolder(folder))
            {
                _fileSystemService.DeleteFolder(folder, true, throwOnError);
            }
        }

		#region Support Methods
		
		/// <summary>
		/// Builds the full path with the folder-name format string standing in for the version
		/// folder, escapes it, and swaps the escaped format for the version-folder regex. The
		/// result is a case-insensitive pattern that matches the executable path of any installed
		/// version. It throws when the escaped format cannot be found inside the escaped path.
		/// </summary>
		Regex BuildAnyVersionDesktopShortcutPathRegex()
		{
			const string anyVersionFolderNameFormat = SetupFileSystemConstants.ProductVersionFolderFormat;
			var pathFormat = Path.Combine(_productFolderPath, anyVersionFolderNameFormat, ExeFileName);

			var escapedPathFormat = Regex.Escape(pathFormat);
			var escapedFolderFormat = Regex.Escape(anyVersionFolderNameFormat);

			var folderNameMatchIndex = escapedPathFormat.IndexOf(escapedFolderFormat, StringComparison.InvariantCultureIgnoreCase);
			if (folderNameMatchIndex < 0)
			{
				throw new InvalidOperationException("Could not prepare AnyVersionDesktopShortcutPathRegex");
			}

			return new Regex(
				escapedPathFormat.Replace(escapedFolderFormat, SetupFileSystemConstants.ProductVersionFolderFormatRegex),
				RegexOptions.IgnoreCase | RegexOptions.Compiled);
		}

		static Version ParseVersionFromFolderPath(string folderPath, string prefix)
		{
			if (prefix == null)
			{
				throw new ArgumentNullException(nameof(prefix));
			}

			if (string.IsNullOrWhiteSpace(folderPath))
			{
				return null;
			}

			var folderName = Path.GetFileName(folderPath);
			if (!folderName.StartsWith(prefix))
			{
				return null;
			}

			var versionPart = folderName.Substring(prefix.Length);
			if (string.IsNullOrWhiteSpace(versionPart) || !Version.TryParse(versionPart, out var version))
			{
				return null;
			}

			return version;
		}
		
		#endregion
	}
}
