/*
 * Drives the setup view models directly in-process: one test walks ProgressViewModel through an
 * action and each kind of result, two cover the troubleshooting page's submit on success and on
 * failure through ReportEngineDouble, and one checks page switching and enabling launch on
 * SetupViewModel. Tests that need a context build TestSetupContext over a TestFileSystem in a
 * TempFolder disposed at the end.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.Errors;
using zaldeRia.Setup.Properties;
using zaldeRia.Setup.ViewModel;
using zaldeRia.Setup.ViewModel.Pages;

namespace zaldeRia.Setup.Tests
{
    public class ProgressViewModelTests
    {
        [Fact]
        public void FollowsAnActionToEachKindOfResult()
        {
            var progress = new ProgressViewModel("zaldeRia Demo");
            var changes = 0;
            // Counts ProgressChanged raises; one is expected per BeginAction or UpdateAction call.
            progress.ProgressChanged += () => changes++;

            progress.BeginAction("Downloading", 100);
            // Two updates of 60 would add up to 120 against a maximum of 100; the assertion
            // expects the value to stop at 100 and the step to be the latest text.
            progress.UpdateAction("step 1", 60);
            progress.UpdateAction("step 2", 60);

            Assert.Equal(("Downloading", "step 2", 0, 100, 100), (progress.Action, progress.ActionStep, progress.ActionProgressMinimum, progress.ActionProgressMaximum, progress.ActionProgressValue));
            Assert.Equal(SetupState.Progress, progress.State);
            Assert.Equal(3, changes);

            progress.BeginAction("Completing", 10);
            // Ending the action moves the value to that action's maximum, here 10.
            progress.EndAction();
            Assert.Equal(10, progress.ActionProgressValue);

            progress.HandleCancelling();
            Assert.Equal((SetupState.Cancelling, SetupStrings.Action_Cancelling), (progress.State, progress.Action));

            progress.HandleResult(SetupError.Cancelled);
            Assert.Equal((SetupState.Info, SetupStrings.Action_Canceled), (progress.State, progress.Action));

            // Same version installed ends in the Info state, not Error, with the message formatted
            // with the product name.
            progress.HandleResult(SetupError.SameVersionInstalled);
            Assert.Equal((SetupState.Info, SetupError.SameVersionInstalled.Format("zaldeRia Demo")), (progress.State, progress.ErrorText));

            // An error carrying an exception ends in the Error state; the error text is the
            // error's message, a line break, then a line built from the exception's message.
            progress.HandleResult(SetupError.UnableToDownloadApplicationFiles.WithException(new InvalidOperationException("feed down")));
            Assert.Equal(SetupState.Error, progress.State);
            Assert.Equal(SetupStrings.Error_UnableToDownloadApplicationFiles + Environment.NewLine + "Error STcdfeed down", progress.ErrorText);

            // Reset comes first so that, after success, ErrorText is expected to be null again.
            progress.Reset();
            progress.HandleResult(SetupError.None);
            Assert.Equal((SetupState.Completed, SetupStrings.Action_Completed, null), (progress.State, progress.Action, progress.ErrorText));
        }
    }

    public class TroubleshootingPageViewModelTests
    {
        [Fact]
        public async Task SubmitSendsTheMessageAndReturnsToTheMainPage()
        {
            var reportEngine = new ReportEngineDouble();
            using (var folder = new TempFolder())
            {
                var page = new TroubleshootingPageViewModel(new TestSetupContext(new TestFileSystem(folder.Path), reportEngine), new ProgressViewModel("zaldeRia Demo"));
                bool? mainPageRequested = null;
                page.MainPageRequested += showSuccess => mainPageRequested = showSuccess;
                page.Message = "It does not start";

                // Not awaited yet: the report engine's task is still pending, so the page is
                // checked mid-submit, with the busy title and the command disabled.
                var submit = page.SubmitAsync();

                Assert.Equal(SetupStrings.Submitting, page.SubmitCommandTitle);
                Assert.False(page.SubmitCommand.CanExecute(null));
                // Completing the engine's task lets the submit finish.
                reportEngine.Troubleshooting.SetResult(null);
                await submit;

                Assert.Equal("It does not start", reportEngine.Description);
                // True asks the main page to show the success notification.
                Assert.Equal(true, mainPageRequested);
                Assert.Equal(SetupStrings.Submit, page.SubmitCommandTitle);
                Assert.Null(page.ErrorMessage);
            }
        }

        [Fact]
        public async Task FailedSubmitShowsTheErrorAndStaysOnThePage()
        {
            var reportEngine = new ReportEngineDouble();
            using (var folder = new TempFolder())
            {
                var page = new TroubleshootingPageViewModel(new TestSetupContext(new TestFileSystem(folder.Path), reportEngine), new ProgressViewModel("zaldeRia Demo"));
                bool? mainPageRequested = null;
                page.MainPageRequested += showSuccess => mainPageRequested = showSuccess;

                // Faulted before SubmitAsync, so the engine returns a failed task; the page
                // handles it and the await below does not throw.
                reportEngine.Troubleshooting.SetException(new InvalidOperationException("service down"));
                await page.SubmitAsync();

                Assert.Null(mainPageRequested);
                Assert.Equal(SetupStrings.FailedToSubmitReport, page.ErrorMessage);
                Assert.DoesNotContain("successfully", page.ErrorMessage);
                Assert.True(page.SubmitCommand.CanExecute(null));

                // Going back by hand passes false, so no success notification is asked for.
                page.RequestMainPageCommand.Execute(null);
                Assert.Equal(false, mainPageRequested);
            }
        }
    }

    public class SetupViewModelTests
    {
        [Fact]
        public async Task SwitchesPagesAndEnablesLaunch()
        {
            using (var folder = new TempFolder())
            using (var setup = new SetupViewModel(new TestSetupContext(new TestFileSystem(folder.Path))))
            {
                var troubleshootingOpened = 0;
                var launched = 0;
                setup.TroubleshootingOpen += () => troubleshootingOpened++;
                setup.Launch += () => launched++;

                Assert.Equal("zaldeRia Demo Setup", setup.Title);
                Assert.Same(setup.MainPageViewModel, setup.SelectedPageViewModel);

                // The command switches between the two pages, raising TroubleshootingOpen only
                // when it opens the troubleshooting page.
                setup.ToggleTroubleshootingPageCommand.Execute(null);
                Assert.Same(setup.TroubleshootingPageViewModel, setup.SelectedPageViewModel);
                Assert.Equal(1, troubleshootingOpened);
                setup.ToggleTroubleshootingPageCommand.Execute(null);
                Assert.Same(setup.MainPageViewModel, setup.SelectedPageViewModel);
                Assert.False(setup.ShowSuccessNotification);

                setup.ToggleTroubleshootingPageCommand.Execute(null);
                // With the default report engine the submit succeeds, returns to the main page and
                // turns on the success notification.
                await setup.TroubleshootingPageViewModel.SubmitAsync();
                Assert.Same(setup.MainPageViewModel, setup.SelectedPageViewModel);
                Assert.True(setup.ShowSuccessNotification);

                Assert.False(setup.MainPageViewModel.LaunchCommand.CanExecute(null));
                setup.EnableLaunch(SetupStrings.Launch_Finish, "Launch it");
                Assert.Equal((SetupStrings.Launch_Finish, "Launch it", true), (setup.MainPageViewModel.LaunchText, setup.MainPageViewModel.LaunchDescription, setup.MainPageViewModel.CanLaunch));
                setup.MainPageViewModel.LaunchCommand.Execute(null);
                Assert.Equal(1, launched);

                // Once launch is disabled the command no longer raises Launch, so the count stays
                // at 1.
                setup.DisableLaunch();
                setup.MainPageViewModel.LaunchCommand.Execute(null);
                Assert.Equal(1, launched);
            }
        }
    }
}
