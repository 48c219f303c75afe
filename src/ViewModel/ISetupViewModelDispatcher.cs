/*
 * Runs an action against the progress view model. It returns void, so callers get nothing to
 * await.
 */
using System;

namespace zaldeRia.Setup.ViewModel
{
    public interface ISetupViewModelDispatcher
    {
        void ExecuteAsync(Action<IProgressViewModel> action);
    }
}
