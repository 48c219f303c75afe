/*
 * Loads a shell shortcut from a path into an object that can be edited.
 */
namespace zaldeRia.Setup.Shell
{
    public interface IShellShortcutLoader
    {
        IShellShortcut Load(string path);
    }
}
