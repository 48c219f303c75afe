/*
 * Builds the services that one setup run shares, all from its manifest: the uninstall registry
 * section, the file system, and a single web client bound to the manifest base URI. The product
 * and runtime download clients it hands out are new on every call. Each one reuses that web
 * client, and the product client also reuses the file system service, with the caller's temp
 * folder and cancellation token.
 */
using System.Threading;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.FileSystem;
using zaldeRia.Setup.Metadata;
using zaldeRia.Setup.Registry;
using zaldeRia.Setup.Web;

namespace zaldeRia.Setup
{
    public class SetupContext : ISetupContext
    {
        public SetupContext(Manifest manifest, SetupArgs setupArgs, ISetupReportEngine reportEngine)
        {
            Manifest = manifest;
            ReportEngine = reportEngine;

            UninstallSection = new UninstallSection(Manifest.ImmutableSimplifiedApplicationName, Manifest.ImmutableSimplifiedBrokerNameHash);

            FileSystem = new SetupFileSystem(Manifest);

            // Created once here, so every client made by the factory methods below shares this
            // instance.
            _setupWebClient = new SetupWebClientFactory(FileSystem.Service)
                .Create(new[] {Manifest.BaseUri});
        }

        private readonly ISetupWebClient _setupWebClient;

        public Manifest Manifest { get; }

        public IUninstallSection UninstallSection { get; }

        public ISetupFileSystem FileSystem { get; }

        public ISetupReportEngine ReportEngine { get; }

        public IProductWebClient CreateProductWebClient(string outputTempFolder, string? alternativeSourceFolder, CancellationToken cancellationToken)
        {
            return new ProductWebClient(outputTempFolder, alternativeSourceFolder, FileSystem.Service, _setupWebClient, cancellationToken);
        }

        public IRuntimeWebClient CreateRuntimeWebClient(string outputTempFolder, string platform, CancellationToken cancellationToken)
        {
            return new RuntimeWebClient(outputTempFolder, platform, _setupWebClient, cancellationToken);
        }
    }
}
