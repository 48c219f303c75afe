namespace zaldeRia.Setup.WebView2
{
    using zaldeRia.Setup.Diagnostic;
    using zaldeRia.Setup.Progress;
    using zaldeRia.Setup.Tools;
    using Microsoft.Win32;
    using System;
    using System.Threading;

    public class WebView2Installer : IWebView2Installer
    {
        private static readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger(nameof(WebView2Installer));

        private const string PerUserRegistryPath64 = @"HKEY_CURRENT_USER\Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        private const string PerUserRegistryPath32 = @"HKEY_CURRENT_USER\Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        /// <summary>
        /// On a 64-bit OS the per-machine key is read under WOW6432Node, the 32-bit registry view.
        /// </summary>
        private const string PerMachineRegistryPath64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        private const string PerMachineRegistryPath32 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        private const string RegistryKey = "pv"; // https://docs.microsoft.com/en-us/microsoft-edge/webview2/concepts/distribution#detect-if-a-10186250-or-higher-version-of-the-evergreen-webview2-runtime-is-installed

        private readonly IWebView2InstallerProvider _installerProvider;
        private readonly string _perMachineRegistryPath;
        private readonly string _perUserRegistryPath;

        public WebView2Installer(IWebView2InstallerProvider installerProvider)
        {
            _installerProvider = installerProvider;
            // Chosen once per instance from the operating system's bitness, not the bitness of the
            // running process.
            _perMachineRegistryPath = Environment.Is64BitOperatingSystem ? PerMachineRegistryPath64 : PerMachineRegistryPath32;
            _perUserRegistryPath = Environment.Is64BitOperatingSystem ? PerUserRegistryPath64 : PerUserRegistryPath32;
        }

        public bool IsInstalled()
        {
            _logger.Info($"{nameof(IsInstalled)}. Calling the {nameof(GetInstalledVersion)} method.");

            var result = GetInstalledVersion() != null;

            _logger.Info($"{nameof(IsInstalled)}. Returning {result}.");

            return result;
        }

        public Version GetInstalledVersion()
        {
            // The following keys with the pv values may be available in the registry in the following cases.
            // - A web application is launched on a user profile but not by the system context.
            // - A web application is launched using a bootstrapper (per-user installation).
            // - An element of the web application (such as Edge, EdgeWebView2Runtime, EdgeUpdate) is installed offline
            //   and updates itself later in the system context.
            // - End users download and install WebView2 runtime per-machine using the standalone offline installers.
            foreach (var registryPath in new[] { _perMachineRegistryPath, _perUserRegistryPath })
            {
                // The first path with a usable value wins, so a per-machine install is reported
                // even when a per-user one also exists.
                var value = ReadStringValueFromRegistry(registryPath, RegistryKey);
                if (value != null)
                {
                    _logger.Info($"{nameof(GetInstalledVersion)}. Returning '{value}'.");

                    // The string is parsed by Version; a non-numeric value throws out of this
                    // method rather than being treated as absent.
                    return new Version(value);
                }
            }

            _logger.Info($"{nameof(GetInstalledVersion)}. WebView2 instance is not found.");

            return null;
        }

        public ComponentInstallationResult Install(CancellationToken cancellationToken, IActionProgress actionProgress)
        {
            try
            {
                _logger.Info($"{nameof(Install)}. Calling the {nameof(IWebView2InstallerProvider)}.{nameof(IWebView2InstallerProvider.GetInstallerPath)} method.");

                // The provider receives the cancellation token and progress; any exception it
                // throws lands in the catch below and yields Error.
                var installerPath = _installerProvider.GetInstallerPath(cancellationToken, actionProgress);

                _logger.Info($"{nameof(Install)}. Creating an external process '{installerPath}'.");

                var externalProcess = new ExternalProcess(installerPath);
                // Passed to the installer so it runs without user interaction.
                var keys = new[] { "-silent", "-install" };

                _logger.Info($"{nameof(Install)}. Starting the external process using keys {string.Join(" ", keys)}.");

                var exitCode = externalProcess.Run(keys);

                _logger.Info($"{nameof(Install)}. The external process finished with exit code {exitCode}.");

                // Only exit code 0 counts as success; any other code gives Unknown, because Error
                // is reserved for exceptions.
                return exitCode == 0 ? ComponentInstallationResult.Success : ComponentInstallationResult.Unknown;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, $"{nameof(Install)}. Unable to install WebView2.");

                return ComponentInstallationResult.Error;
            }
        }

        private static string ReadStringValueFromRegistry(string path, string key)
        {
            try
            {
                // Registry.GetValue returns null when the key or value is missing; a non-string
                // value makes the cast throw, which the catch turns into null.
                var value = (string)Registry.GetValue(path, key, null);
                if (string.IsNullOrEmpty(value) || value == "0.0.0.0")
                {
                    return null;
                }

                _logger.Info($"{nameof(ReadStringValueFromRegistry)}. Found a WebView2 instance. Version {value}. Registry path '{path}'.");

                return value;
            }
            catch
            {
                // Registry is not available
            }

            // Reached only when reading the registry threw.
            return null;
        }
    }
}
