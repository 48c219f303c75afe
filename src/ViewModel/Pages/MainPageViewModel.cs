/*
 * Holds the main page's launch button state: its text, its description and whether it is enabled.
 * Button presses become the Launch event, but only while launch is enabled.
 */
using System;
using System.Windows.Input;

namespace zaldeRia.Setup.ViewModel.Pages
{
    public class MainPageViewModel : ViewModelBase, IMainPageViewModel
    {
        private readonly DelegateCommand _launchCommand;
        private bool _canLaunch;
        private string _launchText;
        private string _launchDescription;

        public MainPageViewModel(IProgressViewModel progressViewModel)
        {
            ProgressViewModel = progressViewModel;
            // The guard reads CanLaunch, so the command is enabled and disabled together with that
            // property.
            _launchCommand = new DelegateCommand(() => Launch?.Invoke(), () => CanLaunch);
        }

        public IProgressViewModel ProgressViewModel { get; }

        public bool CanLaunch
        {
            get => _canLaunch;
            set
            {
                SetProperty(ref _canLaunch, value);
                // This is raised even when SetProperty found no change, so bound buttons re-query
                // each time CanLaunch is set.
                _launchCommand.RaiseCanExecuteChanged();
            }
        }

        public string LaunchText
        {
            get => _launchText;
            set => SetProperty(ref _launchText, value);
        }

        public string LaunchDescription
        {
            get => _launchDescription;
            set => SetProperty(ref _launchDescription, value);
        }

        public ICommand LaunchCommand => _launchCommand;

        public event Action Launch;

        public void Reset()
        {
            CanLaunch = false;
            LaunchText = null;
            LaunchDescription = null;
        }
    }
}
