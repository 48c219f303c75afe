/*
 * Execute queues the scenario onto a pool thread and then blocks in the modal window loop;
 * Enable/DisableCancel, launch changes and the result arrive from that thread and reach the view
 * model through the dispatcher. CanClose and the cancel flag, read in the Closing handler, decide
 * whether a close request ends the window, cancels setup or is refused.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using zaldeRia.Setup.Errors;
using zaldeRia.Setup.Progress;
using zaldeRia.Setup.Scenarios;
using zaldeRia.Setup.View;
using zaldeRia.Setup.ViewModel;

namespace zaldeRia.Setup.Engines
{
    /// <summary>
    /// Runs setup behind the setup window: the scenario runs off the UI thread once the window
    /// shows, progress, launch and the result go to the view model through the dispatcher, and closing
    /// the window while cancel is enabled cancels setup instead.
    /// </summary>
    public class InteractiveSetupEngine : SetupEngineBase
    {
        private readonly ISetupViewModel _viewModel;
        private readonly ISetupWindow _window;
        private readonly ISetupViewModelDispatcher _dispatcher;
        /// <summary>
        /// Volatile because it is written on the scenario thread (Enable/DisableCancel, Execute)
        /// and read by the Closing handler on the UI thread.
        /// </summary>
        private volatile bool _isCancelEnabled;
        /// <summary>
        /// Stored directly by EnableLaunch and DisableLaunch; OnLaunch invokes whatever is stored
        /// when the user launches.
        /// </summary>
        private Action _launchAction;

        public InteractiveSetupEngine(ISetupContext context, ISetupViewModel viewModel, ISetupWindow window, ISetupViewModelDispatcher dispatcher)
            : base(context)
        {
            _viewModel = viewModel;
            _window = window;
            _dispatcher = dispatcher;

            _window.Closing += OnWindowClosing;
            _viewModel.Launch += OnLaunch;
        }

        public override bool IsSilent => false;

        public override IActionProgress CreateProgress(string actionTitle, StepTitleFormatter stepTitleFormatter = null, int totalTicks = 0)
        {
            return new InteractiveActionProgress(actionTitle, totalTicks, stepTitleFormatter, _dispatcher, CancellationToken);
        }

        public override SetupError Execute(ISetupScenario scenario)
        {
            var error = SetupError.None;
            // Closing is refused from the start until cancel is enabled or the result has been
            // handled.
            _viewModel.CanClose = false;

            // Queued before ShowDialog, so it runs once the window's dispatcher loop starts;
            // Task.Run keeps the scenario off the UI thread so the window stays responsive.
            _dispatcher.ExecuteAsync(_ => Task.Run(() =>
            {
                error = base.Execute(scenario);
                // Cleared before the result step is queued, so a close after completion is not
                // taken as a cancel request.
                _isCancelEnabled = false;
                _dispatcher.ExecuteAsync(progress =>
                {
                    // CanClose turns true only on the UI side, together with handing the result to
                    // the progress view, so the window closes only after the result has been
                    // shown.
                    _viewModel.CanClose = true;
                    progress.HandleResult(error);
                });
            }));

            _window.ShowDialog();
            // ShowDialog blocks until the window closes; the value returned is the one the pool
            // thread wrote into error.
            return error;
        }

        /// <summary>
        /// CanClose is raised so the close button works, but OnWindowClosing turns that close into
        /// a cancel request while the flag is set.
        /// </summary>
        public override void EnableCancel()
        {
            _isCancelEnabled = true;
            _viewModel.CanClose = true;
        }

        public override void DisableCancel()
        {
            _isCancelEnabled = false;
            _viewModel.CanClose = false;
        }

        public override void EnableLaunch(string title, string description, Action launchAction)
        {
            _launchAction = launchAction;
            // Only the view model update goes through the dispatcher, since these calls come from
            // the scenario thread; the action is read later by OnLaunch.
            _dispatcher.ExecuteAsync(_ => _viewModel.EnableLaunch(title, description));
        }

        public override void DisableLaunch()
        {
            _launchAction = null;
            _dispatcher.ExecuteAsync(_ => _viewModel.DisableLaunch());
        }

        public override void Dispose()
        {
            // The view model is disposed before the base class releases the mutex and the
            // cancellation source.
            _viewModel.Dispose();
            base.Dispose();
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (_isCancelEnabled)
            {
                // Keeps the window open and clears both flags, so a second close while cancelling
                // is refused; the progress view is told first, then the token is cancelled for the
                // running scenario.
                e.Cancel = true;
                _isCancelEnabled = false;
                _viewModel.CanClose = false;
                _dispatcher.ExecuteAsync(progress => progress.HandleCancelling());
                CancellationTokenSource.Cancel();
                return;
            }

            // With cancel off, the window closes only when CanClose is true.
            e.Cancel = !_viewModel.CanClose;
        }

        private void OnLaunch()
        {
            // The stored action runs first; the close then goes through OnWindowClosing and
            // succeeds only if CanClose is true.
            _launchAction?.Invoke();
            _window.Close();
        }
    }
}
