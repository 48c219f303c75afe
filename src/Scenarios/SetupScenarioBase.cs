/*
 * Shared steps for setup scenarios, which implement Prepare and Run by calling the protected
 * helpers here. Installation downloads manifest entries, and runtime files when needed, into a
 * temporary version folder, then moves or copies that folder into the folder of the manifest's
 * version. Other helpers place the uninstaller and launcher, write the uninstall entry, manage
 * shortcuts and remove older version folders that are not in use. All paths come from one
 * ProductFolderManager built from the manifest, and every version-specific step uses the manifest
 * version read once in the constructor. Finishing helpers start the application, offer to start
 * it, or offer a reboot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.Engines;
using zaldeRia.Setup.Extensions;
using zaldeRia.Setup.FileSystem;
using zaldeRia.Setup.Metadata;
using zaldeRia.Setup.Progress;
using zaldeRia.Setup.Properties;
using zaldeRia.Setup.Shell;
using zaldeRia.Setup.Tools;
using zaldeRia.Setup.Web;
using zaldeRia.Setup.WebView2;

namespace zaldeRia.Setup.Scenarios
{
	public abstract class SetupScenarioBase : ISetupScenario
	{
		private readonly ApplicationCommandLineArgsProvider _applicationCommandLineArgsProvider;

		private readonly ExternalProcess _applicationRunExternalProcess;

		private readonly Manifest _manifest;

		private readonly Version _manifestVersion;

		protected readonly ISetupLogger Logger;

		protected ISetupEngine Engine { get; }

		protected ISetupContext Context { get; }

		protected IProductFolderManager ProductFolderManager { get; }

		protected SetupScenarioBase(ISetupContext setupContext, ISetupEngine setupEngine)
		{
			_manifest = setupContext.Manifest;
			_manifestVersion = _manifest.GetVersion();
			Logger = SetupLoggerFactory.GetClassLogger(GetType().Name);
			Engine = setupEngine;
			Context = setupContext;
			ProductFolderManager = new ProductFolderManager(_manifest, Context.FileSystem);
			// The process wrapper is bound to the executable path known at construction, so
			// RunApplication always starts that path.
			_applicationRunExternalProcess = new ExternalProcess(ProductFolderManager.ExeFilePath);
			_applicationCommandLineArgsProvider = new ApplicationCommandLineArgsProvider(new EnvironmentWrapper());
		}

		/// <summary>
		/// Installs the manifest version under one progress bar. A null previouslyInstalledVersion
		/// means a fresh install. Otherwise it selects the update title and offers that version's
		/// folder to the web client as a second source of files.
		/// </summary>
		protected void RestoreProjectWithProgress(Version previouslyInstalledVersion)
		{
			Logger.Info("Started RestoreProjectWithProgress");
			// Checked before anything is removed, so an empty manifest leaves the disk untouched.
			if (_manifest.Entries.Length == 0)
			{
				throw new InvalidOperationException("No entries specified");
			}
			RemoveFilesIfNeeded();
			var folderPath = ProductFolderManager.GetFolderPath(_manifestVersion);
			var tempFolderPath = ProductFolderManager.GetTempFolderPath(_manifestVersion);
			string twoComponentString = _manifestVersion.TwoComponentString();
			string progressTitle = (previouslyInstalledVersion == null) ? string.Format(SetupStrings.Action_DownloadingWithVersion, twoComponentString) : string.Format(SetupStrings.Action_DownloadingUpdateWithVersion, twoComponentString);
			string alternativeSourceFolderPath = (previouslyInstalledVersion != null) ? ProductFolderManager.GetFolderPath(previouslyInstalledVersion) : null;
			bool is64BitOperatingSystem = Environment.Is64BitOperatingSystem;
			string platform = is64BitOperatingSystem ? SetupFileSystemConstants.X64 : SetupFileSystemConstants.X86;
			// Runtime files are needed on a 32-bit OS or when no 6.x desktop runtime is found, and
			// dotnet.txt below can override both.
			var needDownloadRuntimesAndFxDependent = !is64BitOperatingSystem || !IsDotnetInstalled();
			var dotnetInfoPath = Path.Combine(ProductFolderManager.ProductFolderPath, "dotnet.txt");
			// When dotnet.txt exists, its trimmed text alone decides: "64" or "86" request the
			// runtime download, and any other text turns it off, even on a 32-bit OS. "86" forces
			// x86, and "64" falls back to x86 on a 32-bit OS. For example, a 64-bit OS with "86"
			// downloads x86 runtime files.
			if (File.Exists(dotnetInfoPath))
			{
				string dotnetContent = File.ReadAllText(dotnetInfoPath).Trim();
				needDownloadRuntimesAndFxDependent = (dotnetContent == "64" || dotnetContent == "86");
				if (dotnetContent == "86")
				{
					platform = SetupFileSystemConstants.X86;
				}
				if (dotnetContent == "64" && !is64BitOperatingSystem)
				{
					platform = SetupFileSystemConstants.X86;
				}
			}
			if (needDownloadRuntimesAndFxDependent)
			{
				// A runtime source of size zero for the chosen platform cancels the runtime
				// download.
				if (platform == SetupFileSystemConstants.X64 && Context.Manifest.SourceX64.Size == 0)
				{
					needDownloadRuntimesAndFxDependent = false;
				}
				else if (platform == SetupFileSystemConstants.X86 && Context.Manifest.SourceX86.Size == 0)
				{
					needDownloadRuntimesAndFxDependent = false;
				}
			}
			int totalTicks;
			string[] downloadTargets = null;
			// With runtimes, the bar covers the runtime source size plus only the entries that
			// target the uninstaller or launcher, and the product client is limited to those
			// targets. For example, 50,000,000 plus entries of 1,000,000 and 2,000,000 gives
			// 53,000,000. The checked sum throws OverflowException past int.MaxValue.
			if (needDownloadRuntimesAndFxDependent)
			{
				totalTicks = platform == SetupFileSystemConstants.X64 ? Context.Manifest.SourceX64.Size : Context.Manifest.SourceX86.Size;
				downloadTargets = new[]
				{
					SetupFileSystemConstants.UninstallFileName,
					SetupFileSystemConstants.LauncherFileName
				};
				foreach (var entry in Context.Manifest.Entries.Where(e => e.Targets.Intersect(downloadTargets).Any()))
				{
					totalTicks = checked(totalTicks + entry.Size);
				}
			}
			else
			{
				// Without runtimes the total is the manifest's entry size, and downloadTargets
				// stays null.
				totalTicks = Context.Manifest.TotalEntrySize;
			}
			// Both downloads report into this one progress, whose total was sized above to cover
			// both.
			using (var progress = Engine.CreateProgress(progressTitle, FormatProgressStepTitle, totalTicks))
			{
				// Entries are handled first, and the runtime download afterwards uses the same
				// temporary and version folders.
				DownloadAndInstallManifestEntries(tempFolderPath, folderPath, alternativeSourceFolderPath, downloadTargets, progress);
				if (needDownloadRuntimesAndFxDependent)
				{
					DownloadRuntimeFiles(tempFolderPath, folderPath, platform, progress);
				}
				progress.CompleteIfNeeded();
			}
		}

		/// <summary>
		/// Runs dotnet --list-runtimes and reports whether any desktop runtime with major version 6
		/// is listed. For example, the line "Microsoft.WindowsDesktop.App 6.0.25 [path]" parses to
		/// 6.0.25 and matches, while a list holding only 7.0.1 does not.
		/// </summary>
		private bool IsDotnetInstalled()
		{
			try
			{
				using var process = new Process();
				process.StartInfo.FileName = "dotnet.exe";
				process.StartInfo.Arguments = "--list-runtimes";
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.CreateNoWindow = true;
				process.Start();
				// Standard output is read to the end before WaitForExit. This order keeps a full
				// output pipe from blocking the child while the parent waits for it.
				IEnumerable<string> desktopRuntimes = from x in process.StandardOutput.ReadToEnd().TrimEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
					where x.StartsWith("Microsoft.WindowsDesktop.App ")
					select x;
				process.WaitForExit();
				var version = new Version(6, 0);
				foreach (string desktopRuntime in desktopRuntimes)
				{
					if (Version.TryParse(desktopRuntime.Split(' ')[1], out Version runtimeVersion) && runtimeVersion.Major == version.Major)
					{
						return true;
					}
				}
				return false;
			}
			catch (Exception e)
			{
				// Any failure, such as dotnet.exe not starting, is logged and treated as no
				// runtime, which leads to downloading runtime files.
				Logger.Error(e);
				return false;
			}
		}

		private void RemoveFilesIfNeeded()
		{
			Logger.Info("Started RemoveFilesIfNeeded");
			// An existing folder for the same version is removed under its own progress before it
			// is reinstalled, with errors allowed to throw.
			if (!ProductFolderManager.CheckVersionExists(_manifestVersion))
			{
				return;
			}
			using (Engine.CreateProgress(SetupStrings.Action_RemovingPreviousVersion))
			{
				ProductFolderManager.RemoveVersion(_manifestVersion, true);
			}
		}

		/// <summary>
		/// Downloads the platform's runtime files into the temporary folder, then moves that folder
		/// onto the version folder. When the move fails, it copies the folder instead and then
		/// tries to delete the temporary one.
		/// </summary>
		private void DownloadRuntimeFiles(string tempVersionFolder, string newVersionFolder, string platform, IActionProgress progress)
		{
			Logger.Info("Started DownloadRuntimeFiles");
			IRuntimeWebClient runtimeWebClient = Context.CreateRuntimeWebClient(tempVersionFolder, platform, Engine.CancellationToken);
			runtimeWebClient.Download(Context.Manifest, progress);
			if (!Context.FileSystem.FileOperations.TryToMoveFolder(tempVersionFolder, newVersionFolder))
			{
				Context.FileSystem.FileOperations.CopyFolder(tempVersionFolder, newVersionFolder);
				Context.FileSystem.FileOperations.TryDeleteFolder(tempVersionFolder);
			}
		}

		/// <summary>
		/// Handles manifest entries with the same move-or-copy pattern. The web client receives the
		/// previous version's folder as an alternative source, or null, and the target list from
		/// RestoreProjectWithProgress, or null.
		/// </summary>
		private void DownloadAndInstallManifestEntries(string tempVersionFolder, string newVersionFolder, string alternativeSourceFolderPath, string[] downloadTargets, IActionProgress progress)
		{
			Logger.Info("Started DownloadAndInstallManifestEntries");
			IProductWebClient productWebClient = Context.CreateProductWebClient(tempVersionFolder, alternativeSourceFolderPath, Engine.CancellationToken);
			productWebClient.SetDownloadTargets(downloadTargets);
			productWebClient.Download(_manifest, progress);
			if (!Context.FileSystem.FileOperations.TryToMoveFolder(tempVersionFolder, newVersionFolder))
			{
				Context.FileSystem.FileOperations.CopyFolder(tempVersionFolder, newVersionFolder);
				Context.FileSystem.FileOperations.TryDeleteFolder(tempVersionFolder);
			}
		}

		/// <summary>
		/// Progress ticks are bytes shown as megabytes in invariant culture. For example, 5,242,880
		/// of 10,485,760 ticks formats 5 and 10.
		/// </summary>
		private static string FormatProgressStepTitle(int currentTicks, int totalTicks)
		{
			return string.Format(CultureInfo.InvariantCulture, SetupStrings.Action_Downloading_Format, BytesToMb(currentTicks), BytesToMb(totalTicks));
		}

		/// <summary>
		/// Divides by 1024 twice, so 1,572,864 bytes gives 1.5.
		/// </summary>
		private static double BytesToMb(int bytes)
		{
			return bytes / 1024.0 / 1024.0;
		}

		/// <summary>
		/// Moves the uninstaller out of the version folder onto the fixed uninstall path, replacing
		/// any file there. A failed move here is not thrown, unlike in RestoreLauncher, which
		/// throws.
		/// </summary>
		protected void RestoreUninstaller()
		{
			Logger.Info("Restoring Uninstaller");
			// The file is taken from the version folder, so the entries must already have been
			// installed there.
			var sourceFilePath = Path.Combine(ProductFolderManager.GetFolderPath(_manifestVersion), SetupFileSystemConstants.UninstallFileName);
			Context.FileSystem.Service.MoveFile(sourceFilePath, Context.FileSystem.UninstallPath, overwrite: true, throwOnError: false);
		}

		protected void RestoreLauncher()
		{
			Logger.Info("Restoring Launcher");
			var sourceFilePath = Path.Combine(ProductFolderManager.GetFolderPath(_manifestVersion), SetupFileSystemConstants.LauncherFileName);
			Context.FileSystem.Service.MoveFile(sourceFilePath, Context.FileSystem.LauncherPath, overwrite: true, throwOnError: true);
		}

		/// <summary>
		/// Removes version folders older than the manifest version, oldest first, skipping any
		/// folder that holds the main module of a running application process. It then removes
		/// every temporary version folder.
		/// </summary>
		protected void SafeRemovePreviousVersions()
		{
			Version[] versions = (from version in ProductFolderManager.GetExistingVersions()
				where version < _manifestVersion
				orderby version
				select version).ToArray();
			// The process list is taken once, so every version is checked against the same
			// snapshot, and the process objects are disposed after the loop.
			Process[] currentApplicationProcesses = Process.GetProcessesByName(Context.Manifest.ImmutableSimplifiedApplicationName);
			foreach (var previousVersion in versions)
			{
				var folderPath = ProductFolderManager.GetFolderPath(previousVersion);
				var isPreviousVersionRunning = currentApplicationProcesses.Any(delegate(Process p)
				{
					try
					{
						ProcessModule mainModule = p.MainModule;
						// The trailing backslash keeps a folder from matching a sibling whose name
						// extends it. For example, C:\P\5 does not claim C:\P\50\app.exe.
						return mainModule != null && mainModule.FileName?.StartsWith(folderPath.TrimEnd('\\') + "\\") == true;
					}
					catch (Exception e)
					{
						// The modules of a process of another bitness or user cannot be read, nor those of one
						// that has just exited: the version is kept as if it were running.
						Logger.Warn(e, $"Unable to read the main module of process {p.Id}");
						return true;
					}
				});
				if (isPreviousVersionRunning)
				{
					Logger.Info($"Skip removing previous version ({previousVersion}). Application is running");
				}
				else
				{
					// Removal failures are not thrown, so one locked folder does not stop the
					// others from being removed.
					ProductFolderManager.RemoveVersion(previousVersion, throwOnError: false);
				}
			}
			foreach (var process in currentApplicationProcesses)
			{
				process.Dispose();
			}

			foreach (var tempVersion in ProductFolderManager.GetExistingVersionsTemp())
			{
				ProductFolderManager.RemoveVersionTemp(tempVersion, throwOnError: false);
			}
		}

		protected void RemoveApplicationRegistration()
		{
			// Reloading first makes Exists reflect the registry rather than earlier in-memory
			// state.
			Context.UninstallSection.Reload();
			if (Context.UninstallSection.Exists)
			{
				Context.UninstallSection.Remove();
			}
		}

		/// <summary>
		/// Fills every uninstall entry field, then writes them all in one Write call.
		/// </summary>
		protected void RegisterApplication()
		{
			var folderPath = ProductFolderManager.GetFolderPath(_manifestVersion);
			Context.UninstallSection.DisplayVersion = _manifestVersion;
			Context.UninstallSection.DisplayIcon = Path.Combine(folderPath, SetupFileSystemConstants.IconFile);
			Context.UninstallSection.ExeFilePath = ProductFolderManager.ExeFilePath;
			Context.UninstallSection.LauncherFilePath = ProductFolderManager.LauncherFilePath;
			Context.UninstallSection.DisplayName = _manifest.ProductName + " " + _manifestVersion.ToString(3);
			Context.UninstallSection.EstimatedSize = _manifest.TotalAppSize;
			// The uninstaller path is quoted so that spaces in it survive, and the quiet form adds
			// /silent.
			Context.UninstallSection.UninstallString = "\"" + Context.FileSystem.UninstallPath + "\"";
			Context.UninstallSection.QuietUninstallString = "\"" + Context.FileSystem.UninstallPath + "\" /silent";
			Context.UninstallSection.Publisher = "Teldalio Systems Ltd.";
			Context.UninstallSection.AboutLink = null;
			Context.UninstallSection.HelpLink = "https://support.teldalio.example";
			Context.UninstallSection.UrlUpdateInfo = Context.Manifest.InstallerDownloadUrl;
			Context.UninstallSection.NoModify = true;
			Context.UninstallSection.NoRepair = true;
			Context.UninstallSection.InstallLocation = Context.FileSystem.ProductFolderPath;
			Context.UninstallSection.InstallDate = DateTime.Today;
			Context.UninstallSection.Write();
		}

		protected void SetIsNetworkDeployed()
		{
			new AppConfigTool(ProductFolderManager.GetExeConfigPath(_manifestVersion)).TrySetIsNetworkDeployed(value: true);
		}

		/// <summary>
		/// A silent run starts nothing. When the engine can close by itself, the application starts
		/// at once. Otherwise a launch action is offered, using the custom description or a default
		/// built from the product name.
		/// </summary>
		protected void RunApplicationIfNeeded(string customRunDescription = null)
		{
			if (Engine.IsSilent)
			{
				return;
			}
			if (Engine.CanAutoClose)
			{
				RunApplication();
				return;
			}
			Engine.EnableLaunch(SetupStrings.Launch_Finish, customRunDescription ?? string.Format(SetupStrings.Launch_Finish_Description, Context.Manifest.ProductName), RunApplication);
		}

		/// <summary>
		/// Returns Error without checking anything when the manifest gives no WebView2 URL, and
		/// Success when WebView2 is already installed. Otherwise it returns the installer's own
		/// result, and the provider is disposed once Install returns.
		/// </summary>
		protected ComponentInstallationResult DownloadAndInstallWebView2IfNeeded(IActionProgress progress)
		{
			string methodString = "DownloadAndInstallWebView2IfNeeded";
			Logger.Info("Started " + methodString);
			if (string.IsNullOrEmpty(Context.Manifest.WebView2Url))
			{
				Logger.Info(methodString + ". The Manifest.WebView2Url is null or empty. Return.");
				return ComponentInstallationResult.Error;
			}
			Logger.Info(methodString + ". The Manifest.WebView2Url = '" + Context.Manifest.WebView2Url + "'");
			Logger.Info(methodString + ". Creating the WebView2InstallerWebMicrosoftProvider.");
			using (var providerWebMicrosoft = new WebView2InstallerWebMicrosoftProvider(Context))
			{
				Logger.Info(methodString + ". Creating the WebView2Installer.");
				var webView2Installer = new WebView2Installer(providerWebMicrosoft);
				if (webView2Installer.IsInstalled())
				{
					Logger.Info(methodString + ". WebView2 is installed. Return.");
					return ComponentInstallationResult.Success;
				}
				Logger.Info(methodString + ". Calling the WebView2Installer.Install method.");
				return webView2Installer.Install(Engine.CancellationToken, progress);
			}
		}

		/// <summary>
		/// Offers a launch action whose callback reboots the machine at once through shutdown /r /t
		/// 0.
		/// </summary>
		protected void ShowRestartLaunch()
		{
			Engine.EnableLaunch(SetupStrings.Launch_Restart, SetupStrings.Launch_Restart_Description, Restart);
		}

		/// <summary>
		/// Looks only at .lnk files directly in the folder. It takes the first one, in enumeration
		/// order, whose target equals the launcher path ignoring case and which has no arguments.
		/// </summary>
		private bool TryFindExistShortcut(string folderPath, out string shortcutPath)
		{
			var shellShortcutLoader = new ShellShortcutLoader(Context.FileSystem.Service);
			foreach (string filePath in Context.FileSystem.Service.EnumerateFiles(folderPath, "*.lnk", SearchOption.TopDirectoryOnly))
			{
				IShellShortcut shellShortcut = shellShortcutLoader.Load(filePath);
				if (shellShortcut != null && shellShortcut.Target.Equals(ProductFolderManager.LauncherFilePath, StringComparison.InvariantCultureIgnoreCase) && string.IsNullOrWhiteSpace(shellShortcut.Arguments))
				{
					shortcutPath = filePath;
					return true;
				}
			}
			shortcutPath = null;
			return false;
		}

		/// <summary>
		/// Searches the folder and its subfolders for shortcuts that point at any version's
		/// executable, through the regex, or exactly at the launcher path, and deletes them.
		/// Failures for one file or for the whole search are logged, not thrown. The result lists
		/// only the paths actually deleted, which can be passed to SafeRestoreShortcut.
		/// </summary>
		protected string[] SafeRemoveAllShortcuts(string folderPath)
		{
			var toReturn = new List<string>();
			try
			{
				var shellShortcutLoader = new ShellShortcutLoader(Context.FileSystem.Service);
				foreach (string shortcutPath in Context.FileSystem.Service.SafeEnumerateAllFilesIncludeSubfolders(folderPath, "*.lnk"))
				{
					try
					{
						IShellShortcut shellShortcut = shellShortcutLoader.Load(shortcutPath);
						// The launcher comparison here is case-sensitive, unlike the one in
						// TryFindExistShortcut.
						if (shellShortcut != null && (ProductFolderManager.AnyVersionDesktopShortcutPathRegex.IsMatch(shellShortcut.Target) || ProductFolderManager.LauncherFilePath.Equals(shellShortcut.Target)))
						{
							Context.FileSystem.Service.DeleteFile(shortcutPath, throwOnError: true);
							toReturn.Add(shortcutPath);
							ShellMethods.TryNotifyFileDeleted(shortcutPath);
						}
					}
					catch (Exception ex)
					{
						Logger.Warn(ex, "Could not delete shortcut by path \"" + shortcutPath + "\"");
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "Could not delete shortcuts based on path regex");
			}
			return toReturn.ToArray();
		}

		/// <summary>
		/// Replaces whatever is at the path with a shortcut to the launcher, and every exception is
		/// swallowed.
		/// </summary>
		protected void SafeRestoreShortcut(string shortcutPath)
		{
			try
			{
				if (Context.FileSystem.Service.ExistsFile(shortcutPath) && Context.FileSystem.Service.DeleteFile(shortcutPath, throwOnError: false))
				{
					// The shell is told about the deletion only when the delete succeeded.
					ShellMethods.TryNotifyFileDeleted(shortcutPath);
				}
				new ShellLinkBuilder(shortcutPath, ProductFolderManager.LauncherFilePath)
				{
					WorkingDirectory = Context.FileSystem.ProductFolderPath
				}.SafeSave();
				ShellMethods.TryNotifyFileCreated(shortcutPath);
			}
			catch
			{
			}
		}

		protected void SafeCreateDefaultShortcut(string folderPath)
		{
			// The file name is the product name with invalid file name characters dropped, so
			// "A/B: C" becomes "AB C".
			var shortcutName = string.Concat(_manifest.ProductName.Split(Path.GetInvalidFileNameChars()));
			var shortcutPath = Path.Combine(folderPath, shortcutName + SetupFileSystemConstants.LnkExtension);
			// If no shortcut has that name yet but another plain launcher shortcut is in the
			// folder, that shortcut is renamed and nothing new is created. A failed rename is
			// ignored.
			if (!Context.FileSystem.Service.ExistsFile(shortcutPath) && TryFindExistShortcut(folderPath, out var existingShortcutPath) && existingShortcutPath != null)
			{
				try
				{
					Context.FileSystem.Service.MoveFile(existingShortcutPath, shortcutPath, overwrite: false, throwOnError: true);
					ShellMethods.TryNotifyFileDeleted(existingShortcutPath);
					ShellMethods.TryNotifyFileCreated(shortcutPath);
				}
				catch
				{
				}
				return;
			}
			// Otherwise an existing shortcut of that name is deleted and always rebuilt.
			if (Context.FileSystem.Service.ExistsFile(shortcutPath))
			{
				Context.FileSystem.Service.DeleteFile(shortcutPath, throwOnError: false);
			}
			new ShellLinkBuilder(shortcutPath, ProductFolderManager.LauncherFilePath)
			{
				WorkingDirectory = Context.FileSystem.ProductFolderPath
			}.SafeSave();
			ShellMethods.TryNotifyFileCreated(shortcutPath);
		}

		/// <summary>
		/// Follows the same flow keyed on a legacy name, made by replacing part of the product
		/// name. When the legacy file exists and a plain launcher shortcut is found, the found
		/// shortcut is renamed to the current name. Otherwise the legacy file is deleted if
		/// present, and a new shortcut is created at the current name even when none existed
		/// before.
		/// </summary>
		protected void SafeRenameExistingLegacyShortcut(string folderPath)
		{
			var shortcutName = string.Concat(_manifest.ProductName.Split(Path.GetInvalidFileNameChars()));
			var legacyShortcutName = shortcutName.Replace("cTrader Admin", "zaldeRia");
			var shortcutPath = Path.Combine(folderPath, shortcutName + SetupFileSystemConstants.LnkExtension);
			var legacyShortcutPath = Path.Combine(folderPath, legacyShortcutName + SetupFileSystemConstants.LnkExtension);
			if (Context.FileSystem.Service.ExistsFile(legacyShortcutPath) && TryFindExistShortcut(folderPath, out var existingShortcutPath) && existingShortcutPath != null)
			{
				try
				{
					Context.FileSystem.Service.MoveFile(existingShortcutPath, shortcutPath, overwrite: false, throwOnError: true);
					ShellMethods.TryNotifyFileDeleted(existingShortcutPath);
					ShellMethods.TryNotifyFileCreated(shortcutPath);
				}
				catch
				{
				}
				return;
			}
			if (Context.FileSystem.Service.ExistsFile(legacyShortcutPath))
			{
				Context.FileSystem.Service.DeleteFile(legacyShortcutPath, throwOnError: false);
				ShellMethods.TryNotifyFileDeleted(legacyShortcutPath);
			}
			new ShellLinkBuilder(shortcutPath, ProductFolderManager.LauncherFilePath)
			{
				WorkingDirectory = Context.FileSystem.ProductFolderPath
			}.SafeSave();
			ShellMethods.TryNotifyFileCreated(shortcutPath);
		}

		private void RunApplication()
		{
			// Serves as the launch callback and as the auto-close action. It starts the executable
			// captured at construction through the shell, with the provider's command line.
			var commandLine = _applicationCommandLineArgsProvider.GetCommandLine();
			Logger.Info($"Starting cTrader application with params '{commandLine}'");
			_applicationRunExternalProcess.RunInShell(commandLine);
		}

		private void Restart()
		{
			new ExternalProcess("cmd.exe").RunInShellHidden("/c shutdown /r /t 0");
		}

		public abstract void Prepare();

		public abstract void Run();
	}
}
