/*
 * A shell shortcut whose target can be changed and saved. Its arguments are read-only.
 */
namespace zaldeRia.Setup.Shell
{
    public interface IShellShortcut
    {
        string Target { get; set; }
        string Arguments { get; }

        void Save();
    }
}
