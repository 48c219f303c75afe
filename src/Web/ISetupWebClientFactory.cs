/*
 * Creates a setup web client from an array of installer root URLs.
 */
namespace zaldeRia.Setup.Web
{
    public interface ISetupWebClientFactory
    {
        ISetupWebClient Create(string[] installerRootUrls);
    }
}
