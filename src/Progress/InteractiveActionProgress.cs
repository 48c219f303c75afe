/*
 * Reports the progress of one setup action to a view model through a dispatcher. The constructor
 * announces the action with its total tick count, StepWithIncrement adds ticks under a lock and
 * forwards each increment with a formatted step title, CompleteIfNeeded tops up to the total, and
 * Dispose ends the action. StepWithIncrement and Dispose check the cancellation token first, so
 * once cancellation is requested they throw OperationCanceledException instead of reporting.
 */
using System;
using System.Threading;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.ViewModel;

namespace zaldeRia.Setup.Progress
{
    public class InteractiveActionProgress : IActionProgress, IDisposable
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Object _syncObject = new object();
        private readonly ISetupViewModelDispatcher _dispatcher;
        /// <summary>
        /// Optional delegate called with the new current and total tick counts; when it is null the
        /// forwarded step title is null.
        /// </summary>
        private readonly StepTitleFormatter _stepTitleFormatter;
        private static readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger("InteractiveActionProgress");
        private readonly int _totalTicks;
        /// <summary>
        /// Ticks reported so far; StepWithIncrement clamps each increment so the running sum stops
        /// at _totalTicks.
        /// </summary>
        private int _currentTicks;
        private bool _isIndeterminate;

        public InteractiveActionProgress(string actionTitle, int totalTicks, StepTitleFormatter stepTitleFormatter,
            ISetupViewModelDispatcher dispatcher,
            CancellationToken cancellationToken)
        {
            _totalTicks = totalTicks;
            _stepTitleFormatter = stepTitleFormatter;
            _dispatcher = dispatcher;
            _cancellationToken = cancellationToken;

            // The view model learns the total before any step arrives, because later updates carry
            // only increments.
            _dispatcher.ExecuteAsync(vm => vm.BeginAction(actionTitle, _totalTicks));
        }

        public void StepWithIncrement(int incrementTicks)
        {
            _logger.Info($@"Started method: {nameof(StepWithIncrement)}, {nameof(incrementTicks)}={incrementTicks}");
            _cancellationToken.ThrowIfCancellationRequested();
            lock (_syncObject)
            {
                _logger.Info("Locked _syncObject");

                // Clamp example: with 100 total ticks and 90 reported, a request for 25 becomes
                // 10, the count reaches 100 and the formatter receives (100, 100).
                int availableTicks = _totalTicks - _currentTicks;
                if (incrementTicks > availableTicks)
                {
                    incrementTicks = availableTicks;
                }
                // Once the total is reached, further steps send nothing to the view model.
                if (incrementTicks == 0)
                {
                    return;
                }
                Interlocked.Add(ref _currentTicks, incrementTicks);
                string stepTitle = _stepTitleFormatter?.Invoke(_currentTicks, _totalTicks);
                // The view model receives the clamped increment, not the running total.
                _dispatcher.ExecuteAsync(vm => vm.UpdateAction(stepTitle, incrementTicks));
            }
            _logger.Info("Unlocked _syncObject");
            _logger.Info($@"Exit from method: {nameof(StepWithIncrement)}");
        }

        public void CompleteIfNeeded()
        {
            _logger.Info($@"Started method: {nameof(CompleteIfNeeded)}");
            if (_currentTicks < _totalTicks)
            {
                // Only the missing ticks are requested, so progress ends exactly at the total;
                // when it is already full nothing is sent.
                StepWithIncrement(_totalTicks - _currentTicks);
            }
        }

        public void SetIndeterminate(bool isIndeterminate)
        {
            _isIndeterminate = isIndeterminate;
            _dispatcher.ExecuteAsync(vm => vm.SetIsIndeterminate(_isIndeterminate));
        }

        public void Dispose()
        {
            _logger.Info($@"Started method: {nameof(Dispose)}");
            _cancellationToken.ThrowIfCancellationRequested();
            _dispatcher.ExecuteAsync(vm => vm.EndAction());
        }
    }
}
