/*
 * Builds the named mutex and the cancellation source when an engine is created, runs a scenario's
 * Prepare and then Run, turns each outcome into a SetupError, and frees both in Dispose. Derived
 * engines supply progress, cancel and launch handling. When the mutex is owned, Dispose must run
 * on the thread that created the engine, because only the owning thread may release it.
 */
using System;
using System.Threading;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.Errors;
using zaldeRia.Setup.Progress;
using zaldeRia.Setup.Scenarios;
using zaldeRia.Setup.Shared;

namespace zaldeRia.Setup.Engines
{
    /// <summary>
    /// What the silent and the interactive engine share: the single-instance mutex, the
    /// cancellation source and the execution of a scenario with its mapping to a SetupError.
    /// </summary>
    public abstract class SetupEngineBase : ISetupEngine
    {
        private readonly Mutex _mutex;
        /// <summary>
        /// Holds createdNew: with initiallyOwned true, this thread owns the mutex only when this
        /// call created it, and not when another process already holds one of that name.
        /// </summary>
        private readonly bool _ownsMutex;

        protected SetupEngineBase(ISetupContext context)
        {
            Context = context;
            Logger = SetupLoggerFactory.GetClassLogger(GetType().Name);
            CancellationTokenSource = new CancellationTokenSource();

            // The name comes from the application name and the broker hash, so setups for the same
            // pair share one mutex.
            var mutexName = SetupSharedNames.GetSetupMutexName(context.Manifest.ImmutableSimplifiedApplicationName,
                context.Manifest.ImmutableSimplifiedBrokerNameHash);
            _mutex = new Mutex(true, mutexName, out _ownsMutex);
            Logger.Info($"Mutex {mutexName} {(_ownsMutex ? "acquired" : "is held by another setup")}");
        }

        protected ISetupContext Context { get; }

        protected ISetupLogger Logger { get; }

        protected CancellationTokenSource CancellationTokenSource { get; }

        /// <summary>
        /// True when another process created the mutex first; Program then runs the error scenario
        /// instead of installing.
        /// </summary>
        public bool IsSingleInstanceRunning => !_ownsMutex;

        public abstract bool IsSilent { get; }

        public virtual bool CanAutoClose => false;

        public CancellationToken CancellationToken => CancellationTokenSource.Token;

        public abstract IActionProgress CreateProgress(string actionTitle, StepTitleFormatter stepTitleFormatter = null, int totalTicks = 0);

        public virtual SetupError Execute(ISetupScenario scenario)
        {
            try
            {
                Logger.Info($"Preparing {scenario.GetType().Name}");
                // An exception in Prepare skips Run and goes to the matching catch below.
                scenario.Prepare();
                Logger.Info($"Running {scenario.GetType().Name}");
                scenario.Run();
                Logger.Info("Setup completed");
                return SetupError.None;
            }
            catch (SetupException exception)
            {
                Logger.Error(exception, $"Setup failed with error {exception.Error.Code}");
                // A SetupException already carries its SetupError, which is returned unchanged.
                return exception.Error;
            }
            catch (OperationCanceledException exception)
            {
                // Also catches TaskCanceledException, which derives from
                // OperationCanceledException, so a cancelled token yields Cancelled.
                Logger.Info(exception, "Setup cancelled");
                return SetupError.Cancelled;
            }
            catch (Exception exception)
            {
                // Any other exception is logged, reported while Execute waits, and then wrapped
                // into the UnhandledException error.
                Logger.Error(exception, "Setup failed with an unhandled exception");
                TryReport(exception);
                return SetupError.UnhandledException.WithException(exception);
            }
        }

        public abstract void EnableCancel();

        public abstract void DisableCancel();

        public abstract void EnableLaunch(string title, string description, Action launchAction);

        public abstract void DisableLaunch();

        public virtual void Dispose()
        {
            if (_ownsMutex)
            {
                // Releasing a mutex that is not owned throws, so only the creating instance
                // releases it, on its acquiring thread.
                _mutex.ReleaseMutex();
            }

            _mutex.Dispose();
            CancellationTokenSource.Dispose();
        }

        private void TryReport(Exception exception)
        {
            try
            {
                // Wait blocks until the report finishes; a failed report surfaces as an exception
                // that is only logged, so Execute still returns its error.
                Context.ReportEngine.ReportAsync("Unhandled setup exception", exception).Wait();
            }
            catch (Exception reportException)
            {
                Logger.Warn(reportException, "Unable to report the unhandled exception");
            }
        }
    }
}
