/*
 * Builds a SetupWebClient for a given set of root URLs, handing each one the file system service
 * supplied at construction.
 */
namespace zaldeRia.Setup.Web
{
    using zaldeRia.Setup.FileSystem;

    public class SetupWebClientFactory : ISetupWebClientFactory
    {
        private readonly ISetupFileSystemService _fileSystemService;

        public SetupWebClientFactory(ISetupFileSystemService fileSystemService)
        {
            _fileSystemService = fileSystemService;
        }

        public ISetupWebClient Create(string[] installerRootUrls) =>
            new SetupWebClient(installerRootUrls, _fileSystemService);
    }
}
