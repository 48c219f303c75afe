/*
 * Troubleshooting page view model with an editable message, a read-only error message, a submit
 * command and a command to return to the main page. It is disposable and has a Reset call.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace zaldeRia.Setup.ViewModel.Pages
{
    /// <summary>
    /// The flag has the same name as ISetupViewModel.ShowSuccessNotification.
    /// </summary>
    public delegate void MainPageRequestedEventHandler(bool showSuccessNotification);

    public interface ITroubleshootingPageViewModel : IPageViewModel, INotifyPropertyChanged, IDisposable
    {
        string Message { get; set; }
        string ErrorMessage { get; }
        string SubmitCommandTitle { get; }
        ICommand SubmitCommand { get; }
        ICommand RequestMainPageCommand { get; }

        event MainPageRequestedEventHandler MainPageRequested;

        void Reset();
    }
}
