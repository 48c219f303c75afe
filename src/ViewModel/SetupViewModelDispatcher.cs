/*
 * Lets background setup code update the progress view model by queueing the action on the UI
 * dispatcher. The call returns before the action runs, and any exception the action throws
 * surfaces on the dispatcher thread.
 */
using System;
using System.Windows.Threading;

namespace zaldeRia.Setup.ViewModel
{
    public class SetupViewModelDispatcher : ISetupViewModelDispatcher
    {
        private readonly Dispatcher _dispatcher;
        private readonly IProgressViewModel _progressViewModel;

        public SetupViewModelDispatcher(Dispatcher dispatcher, IProgressViewModel progressViewModel)
        {
            _dispatcher = dispatcher;
            _progressViewModel = progressViewModel;
        }

        public void ExecuteAsync(Action<IProgressViewModel> action)
        {
            _dispatcher.BeginInvoke(new Action(() => action(_progressViewModel)));
        }
    }
}
