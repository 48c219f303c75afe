/*
 * Entry point: parses the arguments, adds a file log target when asked, builds the manifest and
 * context, and picks the silent or interactive engine. It then runs the install scenario, or the
 * error scenario when another setup holds the mutex. The engine is disposed on return, which
 * releases the mutex on Main's thread, and the error code becomes the exit code.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.Engines;
using zaldeRia.Setup.Errors;
using zaldeRia.Setup.Metadata;
using zaldeRia.Setup.Scenarios;
using zaldeRia.Setup.View;
using zaldeRia.Setup.ViewModel;
using zaldeRia.Setup.Web;

namespace zaldeRia.Setup
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            var setupArgs = new SetupArgs(args, SetupLoggerFactory.GetClassLogger(nameof(SetupArgs)));
            // A log path alone also turns on file logging; without one, the file goes to the temp
            // folder and is named with the start time to the second.
            if (setupArgs.IsLoggingEnabled || setupArgs.LogOutputPath != null)
            {
                SetupLoggerFactory.RegisterTarget(new FileLoggerTarget(setupArgs.LogOutputPath ??
                    Path.Combine(Path.GetTempPath(), $"zaldeRia.Setup_{DateTime.Now:yyyyMMdd_HHmmss}.log")));
            }

            var logger = SetupLoggerFactory.GetClassLogger(nameof(Program));
            logger.Info($"Setup started with arguments: {string.Join(" ", args)}");

            TlsProtocolsSettings.SetSupportedTlsProtocols();
            var manifest = Manifest.GetFromExecutingAssembly();
            var context = new SetupContext(manifest, setupArgs, new LogReportEngine());

            using (var engine = setupArgs.IsSilent
                       ? new SilentSetupEngine(context, Console.Out, Console.In)
                       : CreateInteractiveEngine(context))
            {
                // The SetupInProgress case still goes through Execute, so it is logged, shown and
                // returned like any other error.
                ISetupScenario scenario = engine.IsSingleInstanceRunning
                    ? new ErrorScenario(SetupError.SetupInProgress, context, engine)
                    : new InstallScenario(context, engine);

                var error = engine.Execute(scenario);
                logger.Info($"Setup finished with code {error.Code}");

                if (engine.IsSilent && error != SetupError.None)
                {
                    // A silent run has no window, so the failure text goes to standard error,
                    // formatted with the product name.
                    Console.Error.WriteLine(error.Format(manifest.ProductName));
                }

                return error.Code;
            }
        }

        // The window's WPF types stay in this method, so the silent path never loads them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ISetupEngine CreateInteractiveEngine(ISetupContext context)
        {
            var viewModel = new SetupViewModel(context);
            var window = new SetupWindow(viewModel);
            return new InteractiveSetupEngine(context, viewModel, window, new SetupViewModelDispatcher(window.Dispatcher, viewModel.ProgressViewModel));
        }
    }
}
