/*
 * Archive codec: extracts an archive into a folder, or packs either the listed files or a whole
 * folder's contents at a chosen level. Each call returns an int.
 */
namespace zaldeRia.Setup.Tools
{
    public interface IZipAlgorithm
    {
        int Decode(string archiveFilePath, string outputDirectory);
        int Encode(string archiveFilePath, ZipCompressionLevel compressionLevel, params string[] inputFiles);
        int EncodeDirectoryContent(string archiveFilePath, ZipCompressionLevel compressionLevel, string directoryPath);
    }
}
