/*
 * Root view model of the setup window. It builds one shared ProgressViewModel and the main and
 * troubleshooting page view models, and it switches the displayed page between them. Page events
 * are passed on: the main page's Launch is forwarded as Launch, and the troubleshooting page's
 * request to return selects the main page with or without a success notice. EnableLaunch,
 * DisableLaunch and Reset let callers drive the page state from outside.
 */
using System;
using System.Windows.Input;
using zaldeRia.Setup.Properties;
using zaldeRia.Setup.ViewModel.Pages;

namespace zaldeRia.Setup.ViewModel
{
    public class SetupViewModel : ViewModelBase, ISetupViewModel
    {
        private IPageViewModel _selectedPageViewModel;
        private bool _canClose = true;
        private bool _showSuccessNotification;

        public SetupViewModel(ISetupContext context)
        {
            Title = context.Manifest.ProductName + " " + SetupStrings.Title_Setup;
            // Both pages get the same progress instance, so the progress shown on either page
            // stays in step.
            ProgressViewModel = new ProgressViewModel(context.Manifest.ProductName);
            MainPageViewModel = new MainPageViewModel(ProgressViewModel);
            TroubleshootingPageViewModel = new TroubleshootingPageViewModel(context, ProgressViewModel);

            MainPageViewModel.Launch += () => Launch?.Invoke();
            // The flag is true only after a successful submit. It is set before the page switch,
            // so the main page appears with the notice already in place.
            TroubleshootingPageViewModel.MainPageRequested += showSuccessNotification =>
            {
                ShowSuccessNotification = showSuccessNotification;
                SelectedPageViewModel = MainPageViewModel;
            };
            ToggleTroubleshootingPageCommand = new DelegateCommand(ToggleTroubleshootingPage);

            // Set on the field directly, because nothing is bound during construction and no
            // notification is needed.
            _selectedPageViewModel = MainPageViewModel;
        }

        public string Title { get; }

        public ProgressViewModel ProgressViewModel { get; }

        public MainPageViewModel MainPageViewModel { get; }

        public TroubleshootingPageViewModel TroubleshootingPageViewModel { get; }

        public bool CanClose
        {
            get => _canClose;
            set => SetProperty(ref _canClose, value);
        }

        public bool ShowSuccessNotification
        {
            get => _showSuccessNotification;
            private set => SetProperty(ref _showSuccessNotification, value);
        }

        public ICommand ToggleTroubleshootingPageCommand { get; }

        public IPageViewModel SelectedPageViewModel
        {
            get => _selectedPageViewModel;
            private set => SetProperty(ref _selectedPageViewModel, value);
        }

        public event Action Launch;

        public event Action TroubleshootingOpen;

        public void Reset()
        {
            ProgressViewModel.Reset();
            MainPageViewModel.Reset();
            TroubleshootingPageViewModel.Reset();
            ShowSuccessNotification = false;
            SelectedPageViewModel = MainPageViewModel;
        }

        public void EnableLaunch(string title, string description)
        {
            MainPageViewModel.LaunchText = title;
            MainPageViewModel.LaunchDescription = description;
            // The texts are set before launch is enabled, so the button is never enabled with old
            // text.
            MainPageViewModel.CanLaunch = true;
        }

        public void DisableLaunch()
        {
            MainPageViewModel.CanLaunch = false;
        }

        public void Dispose()
        {
            // Cancels a troubleshooting submit that is still running.
            TroubleshootingPageViewModel.Dispose();
        }

        private void ToggleTroubleshootingPage()
        {
            // Opening from the main page clears the notice and resets the troubleshooting form
            // before showing it, then raises TroubleshootingOpen. From the troubleshooting page,
            // the toggle returns to the main page.
            if (SelectedPageViewModel == MainPageViewModel)
            {
                ShowSuccessNotification = false;
                TroubleshootingPageViewModel.Reset();
                SelectedPageViewModel = TroubleshootingPageViewModel;
                TroubleshootingOpen?.Invoke();
                return;
            }

            SelectedPageViewModel = MainPageViewModel;
        }
    }
}
