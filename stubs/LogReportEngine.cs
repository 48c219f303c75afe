/*
 * Stand-in for the support service that setup reports to: the service is not here, so each report
 * and troubleshooting request is recorded in the setup log and completes at once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace zaldeRia.Setup.Diagnostic
{
    public class LogReportEngine : ISetupReportEngine
    {
        private readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger(nameof(LogReportEngine));

        public Task ReportAsync(string description, Exception exception)
        {
            _logger.Error(exception, "Report: " + description);
            return Task.CompletedTask;
        }

        public Task TroubleshootAsync(string description, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _logger.Info("Troubleshooting report: " + description);
            return Task.CompletedTask;
        }
    }
}
