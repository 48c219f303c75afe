/*
 * Registry section for one ProgId, with its open command and icon.
 */
namespace zaldeRia.Setup.Registry
{
    public interface IProgIdSection : IRegistrySection
    {
        string ProgId { get; }
        string OpenCommand { get; set; }
        string DefaultIcon { get; set; }
    }
}
