/*
 * Registry section for one file extension, holding its default ProgId and its Open With list of
 * ProgId sections.
 */
namespace zaldeRia.Setup.Registry
{
    public interface IFileAssociationSection : IRegistrySection
    {
        IProgIdSection DefaultProgId { get; set; }

        bool ContainsOpenWith(IProgIdSection progIdSection);
        void AddOpenWith(IProgIdSection progIdSection);
        void RemoveOpenWith(IProgIdSection progIdSection);
    }
}
