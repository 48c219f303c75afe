/*
 * Carries the result of shortcut removal: the .lnk paths derived from the removed .appref-ms
 * files, and whether any taskbar unpin succeeded.
 */
namespace zaldeRia.Setup.ClickOnce.Steps
{
    public class ClickOnceShortcuts
    {
        public ClickOnceShortcuts(string[] removedShortcutPaths, bool wasUnpinned)
        {
            RemovedShortcutPaths = removedShortcutPaths;
            WasUnpinned = wasUnpinned;
        }

        public string[] RemovedShortcutPaths { get; }

        public bool WasUnpinned { get; set; }
    }
}
