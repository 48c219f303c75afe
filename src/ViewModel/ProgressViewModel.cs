/*
 * Holds the setup's progress display: the current action, its step, a bar from 0 to
 * ActionProgressMaximum, and an outcome state with error text. Every change goes through
 * SetProgress or Changed, which notify bindings for all properties at once and raise
 * ProgressChanged for other listeners. BeginAction starts a bar at 0 ticks, UpdateAction advances
 * it and EndAction fills it. HandleResult then sets the final state.
 */
using System;
using zaldeRia.Setup.Errors;
using zaldeRia.Setup.Properties;

namespace zaldeRia.Setup.ViewModel
{
    public class ProgressViewModel : ViewModelBase, IProgressViewModel
    {
        private readonly string _productName;

        public ProgressViewModel(string productName)
        {
            _productName = productName;
        }

        public SetupState State { get; private set; }
        public string Action { get; private set; }
        public string ActionStep { get; private set; }
        public int ActionProgressMinimum => 0;
        public int ActionProgressMaximum { get; private set; }
        public int ActionProgressValue { get; private set; }
        public bool IsIndeterminate { get; private set; }
        public string ErrorText { get; private set; }

        public event Action ProgressChanged;

        public void BeginAction(string actionTitle, int totalTicks)
        {
            State = SetupState.Progress;
            SetProgress(actionTitle, string.Empty, totalTicks, 0);
        }

        public void UpdateAction(string stepTitle, int incrementTicks)
        {
            // The value is clamped at the maximum. With maximum 100, value 95 and increment 10, it
            // becomes 100, not 105.
            SetProgress(Action, stepTitle, ActionProgressMaximum, Math.Min(ActionProgressValue + incrementTicks, ActionProgressMaximum));
        }

        public void EndAction()
        {
            SetProgress(Action, ActionStep, ActionProgressMaximum, ActionProgressMaximum);
        }

        public void HandleCancelling()
        {
            State = SetupState.Cancelling;
            // The bar keeps its current value while the title changes to the cancelling text.
            SetProgress(SetupStrings.Action_Cancelling, string.Empty, ActionProgressMaximum, ActionProgressValue);
        }

        public void HandleResult(SetupError error)
        {
            // This is cleared first so that every outcome shows a determinate bar, including the
            // error path, which skips SetProgress.
            IsIndeterminate = false;
            if (error == SetupError.None)
            {
                State = SetupState.Completed;
                SetProgress(SetupStrings.Action_Completed, string.Empty, ActionProgressMaximum, ActionProgressMaximum);
                return;
            }

            if (error == SetupError.Cancelled)
            {
                State = SetupState.Info;
                SetProgress(SetupStrings.Action_Canceled, string.Empty, ActionProgressMaximum, ActionProgressValue);
                return;
            }

            // Other errors leave the action and the bar untouched. Only fatal ones get the Error
            // state, and the error text is formatted with the product name.
            State = error.IsFatal ? SetupState.Error : SetupState.Info;
            ErrorText = error.Format(_productName);
            Changed();
        }

        public void Reset()
        {
            State = SetupState.Progress;
            ErrorText = null;
            IsIndeterminate = false;
            SetProgress(null, null, 0, 0);
        }

        public void SetIsIndeterminate(bool isIndeterminate)
        {
            IsIndeterminate = isIndeterminate;
            Changed();
        }

        public void SetProgress(string action, string actionStep, int progressMaximum, int progressValue)
        {
            Action = action;
            ActionStep = actionStep;
            ActionProgressMaximum = progressMaximum;
            ActionProgressValue = progressValue;
            Changed();
        }

        private void Changed()
        {
            // The setters above notify nothing themselves, so an empty property name is used to
            // tell WPF bindings that every property changed.
            OnPropertyChanged(string.Empty);
            ProgressChanged?.Invoke();
        }
    }
}
