/*
 * View model that shows an action's progress, its error text and the overall setup state.
 * BeginAction takes the total ticks and UpdateAction adds increments, while SetProgress sets the
 * maximum and value directly.
 */
using zaldeRia.Setup.Errors;
using System;

namespace zaldeRia.Setup.ViewModel
{
    public interface IProgressViewModel
    {
        SetupState State { get; }
        string Action { get; }
        string ActionStep { get; }
        int ActionProgressMinimum { get; }
        int ActionProgressMaximum { get; }
        int ActionProgressValue { get; }
        string ErrorText { get; }

        /// <summary>
        /// The event carries no data, so handlers must read the properties once it fires.
        /// </summary>
        event Action ProgressChanged;

        void BeginAction(string actionTitle, int totalTicks);
        void UpdateAction(string stepTitle, int incrementTicks);
        void EndAction();
        void HandleCancelling();
        void HandleResult(SetupError error);
        void Reset();
        void SetIsIndeterminate(bool isIndeterminate);
        void SetProgress(string action, string actionStep, int progressMaximum, int progressValue);
    }
}
