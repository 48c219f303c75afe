/*
 * Shared lifecycle of a registry section: check existence, write, remove, reload.
 */
namespace zaldeRia.Setup.Registry
{
    public interface IRegistrySection
    {
        bool Exists { get; }

        void Write();
        void Remove();
        void Reload();
    }
}
