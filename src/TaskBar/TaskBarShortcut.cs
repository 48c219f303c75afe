/*
 * Cleans up taskbar pins for an installed application that is located through its uninstall
 * registry section. Both public static repair methods read the per-user pinned-apps folder and get
 * the install location, executable and launcher paths from GetInstallationInfo. They then walk
 * every .lnk file beneath that folder and act only on shortcuts whose target lies inside the
 * install folder. The legacy repair unpins matching shortcuts and related paths through
 * TryPinOrUnpin, which finds a shell verb by the name it loads from Shell32 resources. The other
 * repair points matching targets at the executable and saves them. Each failure is logged for its
 * own shortcut, so one bad link does not stop the scan.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.FileSystem;
using zaldeRia.Setup.Registry;
using zaldeRia.Setup.Shell;

namespace zaldeRia.Setup.TaskBar;

public class TaskBarShortcut
{
    /// <summary>
    /// Paths read from the uninstall section; when built by GetInstallationInfo, the install
    /// location, exe path and exe file name are non-blank, while the launcher path may be null.
    /// </summary>
    private class InstallationInfo
    {
        public InstallationInfo(string exeFileName, string? exeFilePath, string installLocation, string? launcherFilePath)
        {
            ExeFileName = exeFileName;
            ExeFilePath = exeFilePath;
            InstallLocation = installLocation;
            LauncherFilePath = launcherFilePath;
        }
        public string ExeFileName { get; }
        public string? ExeFilePath { get; }
        public string InstallLocation { get; }
        public string? LauncherFilePath { get; }
    }
    /// <summary>
    /// Substring checked against pinned shortcut file paths, so links whose file path contains this
    /// name qualify even when their target is neither the exe nor the launcher.
    /// </summary>
    private const string LegacyAppName = "zaldeRia";
    private static readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger("TaskBarShortcut");
    /// <summary>
    /// Launcher path passed by the caller and used only by the instance unpin method; may be null.
    /// </summary>
    private readonly string? _launcherFilePath;

    /// <summary>
    /// Used together with LoadString to fetch a verb name from the Shell32 string table.
    /// </summary>
    [DllImport("KERNEL32.dll", CharSet = CharSet.Auto, BestFitMapping = false, ThrowOnUnmappableChar = true, SetLastError = true)]
    private static extern IntPtr LoadLibrary(string lpLibFileName);

    [DllImport("user32.dll", CharSet = CharSet.Auto, BestFitMapping = false, ThrowOnUnmappableChar = true, SetLastError = true)]
    private static extern int LoadString(IntPtr hInstance, uint wID, StringBuilder lpBuffer, int nBufferMax);

    public TaskBarShortcut(string? launcherFilePath)
    {
        _launcherFilePath = launcherFilePath;
    }


    /// <summary>
    /// Unpins the launcher given to the constructor; returns false when the verb is not offered or
    /// the shell call throws.
    /// </summary>
    public bool TryUnpinFromTaskBar()
    {
        return TryPinOrUnpin(pin: false, _launcherFilePath);
    }

    /// <summary>
    /// Fixes pinned shortcuts for legacy clients created by older updater versions and zaldeRia Setup 10.0.1.5495.
    /// * The pinned taskbar shortcut was not updated and unpinned automatically when upgrading.
    /// * Consequently, a new shortcut was also pinned, so two pinned taskbar shortcuts could exist,
    /// * one created by the older version and one created by zaldeRia Setup 10.0.1.5495.
    /// * This problem only exists when upgrading the installation. It does not exist for new installations.
    /// Therefore, this method is intended to be called right at the beginning of zaldeRia Setup.
    /// The calling process must run in elevated mode.
    /// </summary>
    /// <param name="immutableSimplifiedApplicationName">The simplified version of the application name, customized by the broker.</param>
    /// <param name="immutableSimplifiedBrokerNameHash">The crc32 hash value of the broker name, in HEX format.</param>
    public static void TryFixLegacyShortcutNames(string immutableSimplifiedApplicationName, string immutableSimplifiedBrokerNameHash)
    {
        try
        {
            var fileSystemService = new SetupFileSystemService();
            var taskBarAppsFolder = GetPinnedAppsFolderPath();
            var installationInfo = GetInstallationInfo(immutableSimplifiedApplicationName, immutableSimplifiedBrokerNameHash);
            if (installationInfo == null)
            {
                _logger.Warn("TryFixLegacyShortcutNames: Failed to get installation information");
                return;
            }

            var shortcutLoader = new ShellShortcutLoader(fileSystemService);

            // Subfolders are included, so shortcuts in nested folders under the pinned-apps folder
            // are inspected too.
            foreach (var filePath in fileSystemService.SafeEnumerateAllFilesIncludeSubfolders(taskBarAppsFolder, "*.lnk"))
            {
                try
                {
                    var shortcut = shortcutLoader.Load(filePath);
                    if (shortcut == null)
                        continue;
                    // Prefix test with a trailing backslash, so install folder C:\App does not
                    // match a target in C:\AppData; a null target counts as no match.
                    if (!(shortcut.Target?.StartsWith(installationInfo.InstallLocation.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) ?? false))
                        continue;

                    // A shortcut inside the install folder still qualifies only if it targets the
                    // exe or launcher, or if its own file path contains the legacy name.
                    if (shortcut.Target != installationInfo.ExeFilePath
                        && shortcut.Target != installationInfo.LauncherFilePath
                        && !filePath.Contains(LegacyAppName))
                        continue;

                    // Unpin. Otherwise both shortcuts (old and new) will be pinned simultaneously
                    if (installationInfo.LauncherFilePath != null)
                        TryPinOrUnpin(pin: false, installationInfo.LauncherFilePath);
                    // The exe path, the shortcut target and the shortcut file are also unpinned.
                    // Each call returns false instead of throwing when the verb is absent or the
                    // shell call fails, so one failure does not skip the remaining calls.
                    TryPinOrUnpin(pin: false, installationInfo.ExeFilePath);
                    TryPinOrUnpin(pin: false, shortcut.Target);
                    TryPinOrUnpin(pin: false, filePath);
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Failed to fix legacy shortcut names for " + filePath);
                }
            }
        }
        catch
        {
            // It is not a problem to not be able to unpin
        }
    }

    /// <summary>
    /// Runs the shell verb that pins or unpins a file, found by comparing verb display names with a
    /// string loaded from Shell32. Returns true only when a matching verb was found and invoked.
    /// Returns false when Shell.Application is unavailable, when no verb matches, or when any step
    /// throws, in which case the error is logged.
    /// </summary>
    private static bool TryPinOrUnpin(bool pin, string? filePath)
    {
        try
        {
            // https://stackoverflow.com/questions/31720595/in-c-sharp-how-do-i-pin-a-file-to-the-taskbar
            var actionSwitch = pin ? 5386 : 5387;

            const int nFileNameMax = 255;
            var sbFilename = new StringBuilder(nFileNameMax);
            // Loads at most 255 characters into the buffer; the result must equal a verb's display
            // name exactly for the loop below to find it.
            LoadString(LoadLibrary("Shell32.dll"), (uint)actionSwitch, sbFilename, nFileNameMax);
            var sActionVerb = sbFilename.ToString();

            var folderPath = System.IO.Path.GetDirectoryName(filePath);
            var fileName = System.IO.Path.GetFileName(filePath);

            // Late-bound COM automation: the folder, the item and its verbs are obtained through
            // Shell.Application with dynamic calls resolved at run time.
            var shellAppType = Type.GetTypeFromProgID("Shell.Application");
            if (shellAppType == null)
                return false;
            dynamic? shell = Activator.CreateInstance(shellAppType);
            if (shell == null)
                return false;
            dynamic? shellFolder = shell.NameSpace(folderPath);
            dynamic folderItem = shellFolder.ParseName(fileName);
            var verbs = folderItem.Verbs();

            for (var i = 0; i < verbs.Count(); i++)
            {
                dynamic verb = verbs.Item(i);
                // Exact ordinal comparison; the first matching verb is invoked and the method
                // returns at once.
                if (verb.Name.Equals(sActionVerb))
                {
                    verb.DoIt();
                    return true;
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Could not unpin shortcut from TaskBar ({filePath})");
            return false;
        }
    }

    /// <summary>
    /// Fixes pinned shortcuts, which previously pointed to the launcher. 
    /// They will now be rerouted to the executable instead.
    /// The calling process must run in elevated mode.
    /// </summary>
    /// <param name="immutableSimplifiedApplicationName">The simplified version of the application name, customized by the broker.</param>
    /// <param name="immutableSimplifiedBrokerNameHash">The crc32 hash value of the broker name, in HEX format.</param>
    public static void TryFixPinned(string immutableSimplifiedApplicationName, string immutableSimplifiedBrokerNameHash)
    {
        var fileSystemService = new SetupFileSystemService();
        var taskBarAppsFolder = GetPinnedAppsFolderPath();
        // A missing or unresolvable folder is logged and ends the method here, before any registry
        // lookup.
        if (taskBarAppsFolder == null || !Directory.Exists(taskBarAppsFolder))
        {
            _logger.Warn("TryFixPinned: Could not find pinned apps folder. Path: " + taskBarAppsFolder);
            return;
        }

        var installationInfo = GetInstallationInfo(immutableSimplifiedApplicationName, immutableSimplifiedBrokerNameHash);
        if (installationInfo == null)
        {
            _logger.Warn("TryFixPinned: Failed to get installation information");
            return;
        }

        try
        {
            var shortcutLoader = new ShellShortcutLoader(fileSystemService);

            foreach (var filePath in fileSystemService.SafeEnumerateAllFilesIncludeSubfolders(taskBarAppsFolder, "*.lnk"))
            {
                try
                {
                    var shortcut = shortcutLoader.Load(filePath);
                    // Blank targets are skipped, so the string calls below can run without null
                    // checks.
                    if (shortcut == null || string.IsNullOrWhiteSpace(shortcut.Target))
                        continue;

                    if (!shortcut.Target.StartsWith(installationInfo.InstallLocation.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A target qualifies when it ends with the exe file name, equals the
                    // registered launcher path, or ends with the standard launcher file name.
                    // These EndsWith calls are case-sensitive, unlike the prefix test above.
                    // Example: with exe name App.exe, a target C:\App\Old.exe that is not the
                    // launcher fails all three checks and is skipped.
                    if (!shortcut.Target.EndsWith("\\" + installationInfo.ExeFileName))
                    {
                        if (string.IsNullOrWhiteSpace(installationInfo.LauncherFilePath) || !shortcut.Target.Equals(installationInfo.LauncherFilePath))
                        {
                            if (!shortcut.Target.EndsWith("\\" + SetupFileSystemConstants.LauncherFileName))
                                continue;
                        }
                    }

                    // Shortcuts that already point to the exe are also rewritten and saved; the
                    // new target is the full registered exe path.
                    shortcut.Target = installationInfo.ExeFilePath;
                    shortcut.Save();
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Could not fix shortcut by path \"" + filePath + "\"");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Could not fix pinned shortcuts");
        }
    }

    /// <summary>
    /// Returns the per-user pinned taskbar folder under roaming AppData. The special-folder API is
    /// used only if expansion throws, and null is returned if both throw. The path is not checked
    /// for existence here.
    /// </summary>
    private static string? GetPinnedAppsFolderPath()
    {
        string? taskBarAppsFolder = null;
        try
        {
            taskBarAppsFolder = Environment.ExpandEnvironmentVariables(@"%AppData%\Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "TryFixPinned: Failed to get pinned apps folder using ExpandEnvironmentVariables");
            try
            {
                taskBarAppsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");
            }
            catch (Exception ex2)
            {
                _logger.Warn(ex2, "TryFixPinned: Failed to get pinned apps folder using SpecialFolder.ApplicationData");
            }
        }
        return taskBarAppsFolder;
    }

    /// <summary>
    /// Builds installation paths from the uninstall registry section identified by the two names.
    /// Returns null with a warning when the install location or exe path is blank, or when the exe
    /// path has no usable file name. Example: exe path C:\App\App.exe gives exe file name App.exe.
    /// </summary>
    private static InstallationInfo? GetInstallationInfo(string immutableSimplifiedApplicationName, string immutableSimplifiedBrokerNameHash)
    {
        var uninstallSection = new UninstallSection(immutableSimplifiedApplicationName, immutableSimplifiedBrokerNameHash);
        if (string.IsNullOrWhiteSpace(uninstallSection.InstallLocation))
        {
            _logger.Warn("GetInstallationInfo: Value for key \"InstallLocation\" is null or empty in registry");
            return null;
        }
        if (string.IsNullOrWhiteSpace(uninstallSection.ExeFilePath))
        {
            _logger.Warn("GetInstallationInfo: Value for key \"ExeFilePath\" is null or empty in registry");
            return null;
        }
        string exeFileName;
        try
        {
            // A path ending in a backslash yields an empty name; that case is turned into an
            // exception so it takes the same logged failure path as a throwing call.
            exeFileName = Path.GetFileName(uninstallSection.ExeFilePath)!;
            if (string.IsNullOrWhiteSpace(exeFileName))
                throw new InvalidOperationException();
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "GetInstallationInfo: Failed to get executable file name");
            return null;
        }
        return new InstallationInfo(exeFileName, uninstallSection.ExeFilePath, uninstallSection.InstallLocation, uninstallSection.LauncherFilePath);
    }
}
