/*
 * Asynchronous reporting: sends a description with an exception, or starts troubleshooting for a
 * description, which can be cancelled by token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace zaldeRia.Setup.Diagnostic
{
    public interface ISetupReportEngine
    {
        Task ReportAsync(string description, Exception exception);

        Task TroubleshootAsync(string description, CancellationToken cancellationToken);
    }
}
