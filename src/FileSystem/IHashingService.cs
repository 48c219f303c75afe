/*
 * Verifies a target file's hash, given a root URI and a relative URI.
 */
namespace zaldeRia.Setup.FileSystem
{
    public interface IHashingService
    {
        void VerifyHash(string targetFile, string rootUri, string relativeUri);
    }
}
