/*
 * Drives the troubleshooting page: the user types a message and submits it through the context's
 * report engine, and on success the page asks to return to the main page with a success notice. A
 * non-null cancellation source marks a submission in flight. While it is set, the submit command
 * is disabled, the button title changes and Dispose can cancel the request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.Properties;

namespace zaldeRia.Setup.ViewModel.Pages
{
    public class TroubleshootingPageViewModel : ViewModelBase, ITroubleshootingPageViewModel
    {
        private static readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger(nameof(TroubleshootingPageViewModel));

        private readonly ISetupContext _context;
        private readonly DelegateCommand _submitCommand;
        private CancellationTokenSource _submitCancellation;
        private string _message;
        private string _errorMessage;

        public TroubleshootingPageViewModel(ISetupContext context, IProgressViewModel progressViewModel)
        {
            _context = context;
            ProgressViewModel = progressViewModel;
            // The task is discarded because SubmitAsync catches its own failures. The guard blocks
            // a second submit while one is pending.
            _submitCommand = new DelegateCommand(() => _ = SubmitAsync(), () => _submitCancellation == null);
            // false: returning without submitting shows no success notice.
            RequestMainPageCommand = new DelegateCommand(() => MainPageRequested?.Invoke(false));
        }

        public IProgressViewModel ProgressViewModel { get; }

        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set => SetProperty(ref _errorMessage, value);
        }

        public string SubmitCommandTitle => _submitCancellation == null ? SetupStrings.Submit : SetupStrings.Submitting;

        public ICommand SubmitCommand => _submitCommand;

        public ICommand RequestMainPageCommand { get; }

        public event MainPageRequestedEventHandler MainPageRequested;

        public async Task SubmitAsync()
        {
            SetSubmitting(new CancellationTokenSource());
            ErrorMessage = null;
            try
            {
                // A failure, including an OperationCanceledException if the request is cancelled,
                // lands in the catch. The catch clears the in-flight state and shows a message,
                // and the page stays open.
                await _context.ReportEngine.TroubleshootAsync(Message, _submitCancellation.Token);
                SetSubmitting(null);
                // This is raised after the in-flight state is cleared, so the page is idle when
                // the main page is shown. Because the call sits inside the try, an exception from
                // a handler also ends in the catch.
                MainPageRequested?.Invoke(true);
            }
            catch (Exception exception)
            {
                _logger.Warn(exception, "Unable to submit the troubleshooting report");
                SetSubmitting(null);
                ErrorMessage = SetupStrings.FailedToSubmitReport;
            }
        }

        public void Reset()
        {
            Message = null;
            ErrorMessage = null;
        }

        public void Dispose()
        {
            _submitCancellation?.Cancel();
        }

        private void SetSubmitting(CancellationTokenSource submitCancellation)
        {
            // The previous source is disposed before it is replaced, then the title and the
            // command state are refreshed to match.
            _submitCancellation?.Dispose();
            _submitCancellation = submitCancellation;
            OnPropertyChanged(nameof(SubmitCommandTitle));
            _submitCommand.RaiseCanExecuteChanged();
        }
    }
}
