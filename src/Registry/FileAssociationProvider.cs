/*
 * Builds a new registry section object on every call, and passes itself to extension sections so
 * they can resolve ProgIds.
 */
namespace zaldeRia.Setup.Registry
{
    public class FileAssociationProvider : IFileAssociationProvider
    {
        public IFileAssociationSection ResolveFileAssociation(string extension)
        {
            return new FileAssociationSection(extension, this);
        }

        public IProgIdSection ResolveProgId(string progId)
        {
            return new ProgIdSection(progId);
        }
    }
}
