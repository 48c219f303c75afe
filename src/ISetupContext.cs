/*
 * Dependencies a setup scenario draws on: the manifest, the found uninstall section, file system
 * access and error reporting. It also provides factories for runtime and product web clients, each
 * bound to an output temp folder and a cancellation token; the product client also takes an
 * alternative source folder.
 */
using System.Threading;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.FileSystem;
using zaldeRia.Setup.Metadata;
using zaldeRia.Setup.Registry;
using zaldeRia.Setup.Web;

namespace zaldeRia.Setup
{
    public interface ISetupContext
    {
        Manifest Manifest { get; }

        IUninstallSection UninstallSection { get; }

        ISetupFileSystem FileSystem { get; }

        ISetupReportEngine ReportEngine { get; }

        IRuntimeWebClient CreateRuntimeWebClient(string outputTempFolder, string platform, CancellationToken cancellationToken);

        IProductWebClient CreateProductWebClient(string outputTempFolder, string alternativeSourceFolder, CancellationToken cancellationToken);
    }
}
