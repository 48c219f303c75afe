/*
 * Reports the progress of one action as text lines on a writer instead of a UI. It writes a start
 * line with the title and total ticks on construction, a step line for each increment, and an end
 * line on Dispose. Each line is an action constant followed by its arguments, each preceded by the
 * separator constant.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace zaldeRia.Setup.Progress
{
    public class SilentActionProgress : IActionProgress
    {
        private readonly CancellationToken _cancellationToken;
        private readonly TextWriter _outWriter;
        private readonly object _syncObject = new object();
        private readonly StepTitleFormatter _stepTitleFormatter;
        private readonly int _totalTicks;
        private int _currentTicks;

        public SilentActionProgress(string actionTitle, int totalTicks, StepTitleFormatter stepTitleFormatter, TextWriter outWriter, CancellationToken cancellationToken)
        {
            _totalTicks = totalTicks;
            _stepTitleFormatter = stepTitleFormatter;
            _outWriter = outWriter;
            _cancellationToken = cancellationToken;

            SendMessage(SilentSetupConstants.ActionStart, actionTitle, _totalTicks);
        }

        /// <summary>
        /// Increments are capped at the remaining ticks: with 10 total and 8 done, a request for 5
        /// moves by 2 and reports 2, and once the total is reached further calls write nothing.
        /// Cancellation is checked before any change.
        /// </summary>
        public void StepWithIncrement(int incrementTicks)
        {
            _cancellationToken.ThrowIfCancellationRequested();

            lock (_syncObject)
            {
                var remainingTicks = _totalTicks - _currentTicks;
                var incrementStepBy = incrementTicks <= remainingTicks ? incrementTicks : remainingTicks;
                if (incrementStepBy == 0)
                {
                    return;
                }

                Interlocked.Add(ref _currentTicks, incrementStepBy);

                // A null formatter leaves the step title empty.
                var stepTitle = _stepTitleFormatter?.Invoke(_currentTicks, _totalTicks) ?? string.Empty;

                SendMessage(SilentSetupConstants.ActionStep, stepTitle, incrementStepBy);
            }
        }

        public void CompleteIfNeeded()
        {
            if (_currentTicks < _totalTicks)
            {
                StepWithIncrement(_totalTicks - _currentTicks);
            }
        }

        public void SetIndeterminate(bool isIndeterminate)
        {
        }

        private void SendMessage(string action, params object[] args)
        {
            var line = new StringBuilder(action);

            foreach (var arg in args)
            {
                line.Append(SilentSetupConstants.ActionMessageSeparator);
                line.Append(arg);
            }

            _outWriter.WriteLine(line.ToString());
        }

        /// <summary>
        /// A cancelled token throws here before the end line is written.
        /// </summary>
        public void Dispose()
        {
            _cancellationToken.ThrowIfCancellationRequested();

            SendMessage(SilentSetupConstants.ActionEnd);
        }
    }
}
