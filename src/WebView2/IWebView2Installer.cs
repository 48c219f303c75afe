/*
 * Installs WebView2 with a cancellation token and progress reporting, and returns a result. It
 * also reports whether WebView2 is installed and which version is present.
 */
using zaldeRia.Setup.Progress;
using System;
using System.Threading;

namespace zaldeRia.Setup.WebView2
{
    public interface IWebView2Installer
    {
        ComponentInstallationResult Install(CancellationToken cancellationToken, IActionProgress actionProgress);
        bool IsInstalled();
        Version GetInstalledVersion();
    }
}
