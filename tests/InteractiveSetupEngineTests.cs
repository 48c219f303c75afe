using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using zaldeRia.Setup.Engines;
using zaldeRia.Setup.Errors;
using zaldeRia.Setup.Scenarios;
using zaldeRia.Setup.View;
using zaldeRia.Setup.ViewModel;

// The engine holds its mutex on the thread that made it, so the tests wait for execution on that thread.
#pragma warning disable xUnit1031

namespace zaldeRia.Setup.Tests
{
    public class InteractiveSetupEngineTests
    {
        /// <summary>Stands in for the WPF window: ShowDialog returns once a Close is not refused.</summary>
        private sealed class WindowDouble : ISetupWindow
        {
            private readonly ManualResetEventSlim _closed = new ManualResetEventSlim();

            public event CancelEventHandler Closing;
            public event EventHandler Closed;

            public bool IsClosed => _closed.IsSet;

            public void Show()
            {
            }

            public void Close()
            {
                var closing = new CancelEventArgs();
                Closing?.Invoke(this, closing);
                if (!closing.Cancel)
                {
                    _closed.Set();
                    Closed?.Invoke(this, EventArgs.Empty);
                }
            }

            public bool? ShowDialog()
            {
                _closed.Wait(TimeSpan.FromSeconds(30));
                return true;
            }
        }

        private sealed class ImmediateDispatcher : ISetupViewModelDispatcher
        {
            private readonly IProgressViewModel _progress;

            public ImmediateDispatcher(IProgressViewModel progress) => _progress = progress;

            public void ExecuteAsync(Action<IProgressViewModel> action)
            {
                lock (_progress)
                {
                    action(_progress);
                }
            }
        }

        [Fact]
        public void ClosingWhileCancelIsEnabledCancelsInsteadOfClosing()
        {
            using (var folder = new TempFolder())
            {
                var context = new TestSetupContext(new TestFileSystem(folder.Path));
                var viewModel = new SetupViewModel(context);
                var window = new WindowDouble();
                using (var engine = new InteractiveSetupEngine(context, viewModel, window, new ImmediateDispatcher(viewModel.ProgressViewModel)))
                {
                    var cancelEnabled = new ManualResetEventSlim();
                    var execution = Task.Run(() => engine.Execute(new ScenarioDouble(() =>
                    {
                        engine.EnableCancel();
                        cancelEnabled.Set();
                        engine.CancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(30));
                        engine.CancellationToken.ThrowIfCancellationRequested();
                    })));

                    Assert.True(cancelEnabled.Wait(TimeSpan.FromSeconds(30)));
                    window.Close();

                    Assert.False(window.IsClosed);
                    Assert.True(engine.CancellationToken.IsCancellationRequested);
                    SpinWait.SpinUntil(() => viewModel.ProgressViewModel.State == SetupState.Info, TimeSpan.FromSeconds(30));
                    Assert.Equal(SetupState.Info, viewModel.ProgressViewModel.State);
                    Assert.True(viewModel.CanClose);

                    window.Close();

                    Assert.Equal(SetupError.Cancelled, execution.Result);
                    Assert.True(window.IsClosed);
                    Assert.False(engine.CanAutoClose);
                }
            }
        }

        [Fact]
        public void LaunchRunsTheActionAndClosesTheWindow()
        {
            using (var folder = new TempFolder())
            {
                var context = new TestSetupContext(new TestFileSystem(folder.Path));
                var viewModel = new SetupViewModel(context);
                var window = new WindowDouble();
                var launched = 0;
                using (var engine = new InteractiveSetupEngine(context, viewModel, window, new ImmediateDispatcher(viewModel.ProgressViewModel)))
                {
                    var execution = Task.Run(() => engine.Execute(new ScenarioDouble(() => engine.EnableLaunch("Finish", "Launch it", () => launched++))));

                    SpinWait.SpinUntil(() => viewModel.ProgressViewModel.State == SetupState.Completed, TimeSpan.FromSeconds(30));
                    Assert.True(viewModel.MainPageViewModel.CanLaunch);
                    viewModel.MainPageViewModel.LaunchCommand.Execute(null);

                    Assert.Equal(SetupError.None, execution.Result);
                    Assert.Equal(1, launched);
                    Assert.True(window.IsClosed);
                }
            }
        }
    }
}
