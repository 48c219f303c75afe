/*
 * Runs a setup scenario and returns its SetupError. It exposes run-mode flags and a cancellation
 * token, creates a progress tracker per action, and switches the cancel and launch controls on or
 * off. It is disposable, so its owner must dispose it.
 */
using System;
using System.Threading;
using zaldeRia.Setup.Errors;
using zaldeRia.Setup.Progress;
using zaldeRia.Setup.Scenarios;

namespace zaldeRia.Setup.Engines
{
    public interface ISetupEngine : IDisposable
    {
        bool IsSingleInstanceRunning { get; }

        bool IsSilent { get; }

        bool CanAutoClose { get; }

        CancellationToken CancellationToken { get;}

        IActionProgress CreateProgress(string actionTitle, StepTitleFormatter stepTitleFormatter = null, int totalTicks = 0);

        SetupError Execute(ISetupScenario scenario);

        void EnableCancel();

        void DisableCancel();

        void EnableLaunch(string title, string description, Action launchAction);

        void DisableLaunch();
    }
}
