/*
 * Supplies the path to a WebView2 installer, with cancellation and progress reporting. The
 * provider must be disposed.
 */
using zaldeRia.Setup.Progress;
using System;
using System.Threading;

namespace zaldeRia.Setup.WebView2
{
    public interface IWebView2InstallerProvider : IDisposable
    {
        string GetInstallerPath(CancellationToken cancellationToken, IActionProgress actionProgress);
    }
}
