/*
 * Tests the interactive setup engine with a window double and a queued dispatcher, with the test
 * thread acting as the UI thread. Each test runs engine.Execute on a pool thread through Task.Run,
 * with a scenario whose body calls back into the engine. Meanwhile the test thread drains the
 * dispatcher queue with RunUntil until a condition holds, then drives the window. Closes go
 * through the Closing event, so the engine can refuse one by setting Cancel, and ShowDialog blocks
 * until a close is accepted. Execute's result is read only after the accepted close.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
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
            /// <summary>
            /// Set only when a Close is not cancelled. ShowDialog waits on it and IsClosed reads
            /// it, so a refused close leaves both unchanged.
            /// </summary>
            private readonly ManualResetEventSlim _closed = new ManualResetEventSlim();

            public event CancelEventHandler Closing;
            public event EventHandler Closed;

            public bool IsClosed => _closed.IsSet;

            public void Show()
            {
            }

            public void Close()
            {
                // Closing is raised first so a handler can set Cancel. With no subscribers Cancel
                // stays false and the close always goes through.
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
                // Waits at most 30 seconds and returns true either way, so a test that never
                // closes the window still goes on after the timeout.
                _closed.Wait(TimeSpan.FromSeconds(30));
                return true;
            }
        }

        /// <summary>Stands in for the WPF dispatcher: actions queue until the test's thread, as the UI thread, runs them.</summary>
        private sealed class QueuedDispatcher : ISetupViewModelDispatcher
        {
            /// <summary>
            /// Filled from whichever thread calls ExecuteAsync and drained only by RunUntil on the
            /// test thread.
            /// </summary>
            private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
            private readonly IProgressViewModel _progress;

            public QueuedDispatcher(IProgressViewModel progress) => _progress = progress;

            /// <summary>
            /// The action is not run here. It is wrapped with the stored progress view model and
            /// runs later, inside RunUntil.
            /// </summary>
            public void ExecuteAsync(Action<IProgressViewModel> action) => _queue.Add(() => action(_progress));

            /// <summary>
            /// The condition is checked before each take. TryTake waits up to 10 ms so the loop
            /// does not spin. After 30 seconds it returns without failing, leaving the following
            /// asserts to report the timeout.
            /// </summary>
            public void RunUntil(Func<bool> condition)
            {
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (!condition() && DateTime.UtcNow < deadline)
                {
                    if (_queue.TryTake(out var action, 10))
                    {
                        action();
                    }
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
                var dispatcher = new QueuedDispatcher(viewModel.ProgressViewModel);
                using (var engine = new InteractiveSetupEngine(context, viewModel, window, dispatcher))
                {
                    // cancelEnabled tells the test thread that the scenario has enabled cancel.
                    // release holds the scenario after cancellation so a second close can be tried
                    // while it still runs.
                    var cancelEnabled = new ManualResetEventSlim();
                    var release = new ManualResetEventSlim();
                    var execution = Task.Run(() => engine.Execute(new ScenarioDouble(() =>
                    {
                        engine.EnableCancel();
                        cancelEnabled.Set();
                        // The scenario waits up to 30 seconds for cancellation, then for release,
                        // then throws OperationCanceledException. Execute is expected to turn that
                        // into SetupError.Cancelled.
                        engine.CancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(30));
                        release.Wait(TimeSpan.FromSeconds(30));
                        engine.CancellationToken.ThrowIfCancellationRequested();
                    })));

                    // Queued UI work is drained until cancel is enabled, so the first close
                    // happens while cancelling is possible.
                    dispatcher.RunUntil(() => cancelEnabled.IsSet);
                    // While cancel is enabled, a close is refused and requests cancellation on the
                    // engine's token instead.
                    window.Close();

                    Assert.False(window.IsClosed);
                    Assert.True(engine.CancellationToken.IsCancellationRequested);

                    // A second close is also refused while the scenario is still blocked on
                    // release, even though cancellation was already requested.
                    window.Close();

                    Assert.False(window.IsClosed);
                    release.Set();
                    // Once released, the scenario throws. The queue is drained until progress
                    // reaches Info, the state in which the view model allows closing.
                    dispatcher.RunUntil(() => viewModel.ProgressViewModel.State == SetupState.Info);
                    Assert.True(viewModel.CanClose);

                    // This close is accepted, so ShowDialog returns and Execute can finish.
                    // execution.Result then blocks until it does.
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
                var dispatcher = new QueuedDispatcher(viewModel.ProgressViewModel);
                // Read before the engine runs. The dispatcher runs queued work only on this
                // thread, so every CanExecuteChanged raise must report this id.
                var uiThread = Thread.CurrentThread.ManagedThreadId;
                var canExecuteChangedThreads = new ConcurrentBag<int>();
                viewModel.MainPageViewModel.LaunchCommand.CanExecuteChanged += (_, __) => canExecuteChangedThreads.Add(Thread.CurrentThread.ManagedThreadId);
                using (var engine = new InteractiveSetupEngine(context, viewModel, window, dispatcher))
                {
                    // The scenario only enables launching with two captions and an action that
                    // counts its calls. It never enables cancel.
                    var execution = Task.Run(() => engine.Execute(new ScenarioDouble(() => engine.EnableLaunch("Finish", "Launch it", () => launched++))));

                    dispatcher.RunUntil(() => viewModel.ProgressViewModel.State == SetupState.Completed);
                    Assert.True(viewModel.MainPageViewModel.CanLaunch);
                    // Distinct must equal exactly the UI thread id, which also requires at least
                    // one raise.
                    Assert.Equal(new[] { uiThread }, canExecuteChangedThreads.Distinct());
                    // Executing the command on the test thread runs the action once and closes the
                    // window. That lets Execute return SetupError.None.
                    viewModel.MainPageViewModel.LaunchCommand.Execute(null);

                    Assert.Equal(SetupError.None, execution.Result);
                    Assert.Equal(1, launched);
                    Assert.True(window.IsClosed);
                }
            }
        }
    }
}
