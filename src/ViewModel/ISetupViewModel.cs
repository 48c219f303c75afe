/*
 * Top-level setup view model that exposes the title, close permission, the selected page and
 * launch controls. Launch and TroubleshootingOpen are events without parameters, and the view
 * model is disposable.
 */
using zaldeRia.Setup.ViewModel.Pages;
using System;
using System.Windows.Input;

namespace zaldeRia.Setup.ViewModel
{
    public interface ISetupViewModel : IDisposable
    {
        string Title { get; }
        bool CanClose { get; set; }
        bool ShowSuccessNotification { get; }
        ICommand ToggleTroubleshootingPageCommand { get; }
        IPageViewModel SelectedPageViewModel { get; }

        void Reset();
        void EnableLaunch(string title, string description);
        void DisableLaunch();

        event Action Launch;
        event Action TroubleshootingOpen;
    }
}
