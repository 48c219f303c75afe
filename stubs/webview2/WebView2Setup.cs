/*
 * Stand-in for the WebView2 runtime installer, built with Mono's mcs by stubs/feed.py and served
 * at the manifest's WebView2Url. Run as "-silent -install", it records a "pv" version under the
 * per-user key that WebView2Installer reads, and exits 0.
 */
using Microsoft.Win32;

public static class WebView2Setup
{
    public static int Main(string[] args)
    {
        Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}", "pv", "120.0.2210.91");
        return 0;
    }
}
