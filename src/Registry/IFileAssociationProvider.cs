/*
 * Finds the registry sections for a file extension or for a ProgId.
 */
namespace zaldeRia.Setup.Registry
{
    public interface IFileAssociationProvider
    {
        IFileAssociationSection ResolveFileAssociation(string extension);
        IProgIdSection ResolveProgId(string progId);
    }
}
