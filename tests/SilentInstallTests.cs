/*
 * End-to-end tests of silent setup, mostly through SetupRun, which runs setup with command-line
 * arguments in its own home folder and exposes its output, error text and registry. The rest build
 * SilentSetupEngine directly on a temp folder. The feed comes from the shared FeedFixture, and
 * tests that stop it or change served files restore it in finally. Silent output is a line
 * protocol of CANCEL_ENABLED, ACTION_START, ACTION_STEP, ACTION_END and CANCEL_DISABLED, and the
 * exit code is the SetupError code.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using zaldeRia.Setup.Engines;
using zaldeRia.Setup.Errors;
using zaldeRia.Setup.Metadata;
using zaldeRia.Setup.Scenarios;
using zaldeRia.Setup.Diagnostic;

namespace zaldeRia.Setup.Tests
{
    /// <summary>
    /// One FeedFixture is shared by every class in the "Feed" collection, and xUnit runs those
    /// classes one after another, so changes to the feed don't overlap.
    /// </summary>
    [CollectionDefinition("Feed")]
    public class FeedCollection : ICollectionFixture<FeedFixture>
    {
    }

    [Collection("Feed")]
    public class SilentInstallTests
    {
        /// <summary>
        /// The uninstall entry the setup writes for the demo product. Some tests write
        /// DisplayVersion here first to look like an installed version.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\zaldeRiaDemo_5C0AD069";
        private const string WebView2Key = @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        private readonly FeedFixture _feed;

        public SilentInstallTests(FeedFixture feed)
        {
            _feed = feed;
        }

        [Fact]
        public void SilentInstallPutsTheProductInPlaceAndRegistersIt()
        {
            using (var setup = new SetupRun())
            {
                // Exit code 0 means the install succeeded.
                Assert.Equal(0, setup.Run("/silent"));

                var versionFolder = setup.VersionFolder("1.0.0.0");
                // Application files in the version folder must match the feed's source files.
                // uninstall.exe and launcher.exe go to the product folder, not the version folder.
                foreach (var file in new[] { "zaldeRiaDemo.exe", "icon.ico" })
                {
                    Assert.Equal(File.ReadAllText(Repository.FeedFile(file)), File.ReadAllText(Path.Combine(versionFolder, file)));
                }
                // With no dotnet.txt in the product folder, the x64 runtime bundle's content is
                // expected.
                Assert.Equal("x64 desktop runtime stand-in", File.ReadAllText(Path.Combine(versionFolder, "runtime.txt")).Trim());
                Assert.Equal(File.ReadAllText(Repository.FeedFile("uninstall.exe")), File.ReadAllText(Path.Combine(setup.ProductFolder, "uninstall.exe")));
                Assert.Equal(File.ReadAllText(Repository.FeedFile("launcher.exe")), File.ReadAllText(Path.Combine(setup.ProductFolder, "launcher.exe")));
                Assert.False(File.Exists(Path.Combine(versionFolder, "uninstall.exe")));

                var config = File.ReadAllText(Path.Combine(versionFolder, "zaldeRiaDemo.dll.config"));
                // The installed config must carry this appSettings entry with the value true.
                Assert.Contains("<add key=\"4867b9ff72c24693bfc1b6d3fd74caf3\" value=\"true\" />", config);

                var uninstallEntry = setup.ReadRegistry(UninstallKey);
                Assert.Equal("1.0.0.0", uninstallEntry["DisplayVersion"]);
                Assert.Equal("zaldeRia Demo 1.0.0", uninstallEntry["DisplayName"]);
                Assert.Equal(setup.ProductFolder, uninstallEntry["InstallLocation"]);
                Assert.Equal(Path.Combine(versionFolder, "zaldeRiaDemo.exe"), uninstallEntry["ExeFilePath"]);
                Assert.Equal($"\"{Path.Combine(setup.ProductFolder, "uninstall.exe")}\" /silent", uninstallEntry["QuietUninstallString"]);

                Assert.Equal("120.0.2210.91", setup.ReadRegistry(WebView2Key)["pv"]);

                // Blank lines are dropped. Cancel is enabled before the download's ACTION_START,
                // and the error stream must stay empty.
                var lines = setup.Output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal("CANCEL_ENABLED", lines[0]);
                Assert.StartsWith("ACTION_START|Downloading 1.0...|", lines[1]);
                Assert.Contains(lines, l => l.StartsWith("ACTION_STEP|"));
                Assert.Contains("ACTION_END", lines);
                Assert.Contains("CANCEL_DISABLED", lines);
                Assert.Equal("", setup.Error);
            }
        }

        [Fact]
        public void DotnetTxtChoosesBetweenTheRuntimeBundleAndTheEntries()
        {
            using (var bundle = new SetupRun())
            using (var entriesOnly = new SetupRun())
            {
                // Each run has its own home, so each gets its own dotnet.txt. "86" picks the x86
                // bundle, and "none" installs the entries without runtime.txt.
                Directory.CreateDirectory(bundle.ProductFolder);
                File.WriteAllText(Path.Combine(bundle.ProductFolder, "dotnet.txt"), "86");
                Directory.CreateDirectory(entriesOnly.ProductFolder);
                File.WriteAllText(Path.Combine(entriesOnly.ProductFolder, "dotnet.txt"), "none");

                Assert.Equal(0, bundle.Run("/silent"));
                Assert.Equal(0, entriesOnly.Run("/silent"));

                Assert.Equal("x86 desktop runtime stand-in", File.ReadAllText(Path.Combine(bundle.VersionFolder("1.0.0.0"), "runtime.txt")).Trim());
                Assert.False(File.Exists(Path.Combine(entriesOnly.VersionFolder("1.0.0.0"), "runtime.txt")));
                Assert.True(File.Exists(Path.Combine(entriesOnly.VersionFolder("1.0.0.0"), "zaldeRiaDemo.exe")));
                Assert.Contains("ACTION_START|Downloading 1.0...|545", entriesOnly.Output);
            }
        }

        [Fact]
        public void UpdateCopiesMatchingFilesFromTheOlderVersionAndRemovesIt()
        {
            // The served exe archive is deleted, so the install can only succeed by copying the
            // matching file from the 0.9 folder. The bytes are restored in finally for later
            // tests.
            var servedExe = _feed.ServedPath("entries/1.0.0.0/zaldeRiaDemo.exe.zip");
            var servedBytes = File.ReadAllBytes(servedExe);
            using (var setup = new SetupRun())
            {
                var olderFolder = setup.VersionFolder("0.9.0.0");
                Directory.CreateDirectory(olderFolder);
                File.Copy(Repository.FeedFile("zaldeRiaDemo.exe"), Path.Combine(olderFolder, "zaldeRiaDemo.exe"));
                File.WriteAllText(Path.Combine(setup.ProductFolder, "dotnet.txt"), "none");
                setup.WriteRegistryString(UninstallKey, "DisplayVersion", "0.9.0.0");

                File.Delete(servedExe);
                try
                {
                    Assert.Equal(0, setup.Run("/silent"));
                }
                finally
                {
                    File.WriteAllBytes(servedExe, servedBytes);
                }

                Assert.Contains("ACTION_START|Downloading update 1.0...|", setup.Output);
                Assert.Equal(File.ReadAllText(Repository.FeedFile("zaldeRiaDemo.exe")), File.ReadAllText(Path.Combine(setup.VersionFolder("1.0.0.0"), "zaldeRiaDemo.exe")));
                // After the update, the older folder is gone and the uninstall entry shows
                // 1.0.0.0.
                Assert.False(Directory.Exists(olderFolder));
                Assert.Equal("1.0.0.0", setup.ReadRegistry(UninstallKey)["DisplayVersion"]);
            }
        }

        [Fact]
        public void HigherInstalledVersionStopsSetup()
        {
            using (var setup = new SetupRun())
            {
                setup.WriteRegistryString(UninstallKey, "DisplayVersion", "2.0.0.0");

                Assert.Equal(SetupError.HigherVersionInstalled.Code, setup.Run("/silent"));

                Assert.Contains("higher version of panel installed", setup.Error);
                Assert.False(Directory.Exists(setup.VersionFolder("1.0.0.0")));
            }
        }

        [Fact]
        public void FeedDownEndsAsADownloadError()
        {
            // With the feed stopped, the download fails. The feed restarts in finally so later
            // tests in the collection can use it.
            _feed.Stop();
            try
            {
                using (var setup = new SetupRun())
                {
                    var exitCode = setup.Run("/silent");

                    Assert.Equal(SetupError.UnableToDownloadApplicationFiles.Code, exitCode);
                    Assert.Contains("unable to download required application files", setup.Error);
                    Assert.False(Directory.Exists(setup.VersionFolder("1.0.0.0")));
                }
            }
            finally
            {
                _feed.Start();
            }
        }

        [Fact]
        public void CorruptedEntryEndsAsADownloadError()
        {
            var servedUninstaller = _feed.ServedPath("entries/1.0.0.0/uninstall.exe.zip");
            var servedBytes = File.ReadAllBytes(servedUninstaller);
            File.Delete(servedUninstaller);
            // Replaces the served uninstaller with a well-formed archive of different content. The
            // run must fail as a download error and leave no uninstall.exe behind.
            using (var archive = ZipFile.Open(servedUninstaller, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("uninstall.exe").Open()))
            {
                writer.Write("tampered");
            }

            try
            {
                using (var setup = new SetupRun())
                {
                    Assert.Equal(SetupError.UnableToDownloadApplicationFiles.Code, setup.Run("/silent"));
                    Assert.Contains("unable to download required application files", setup.Error);
                    Assert.False(File.Exists(Path.Combine(setup.ProductFolder, "uninstall.exe")));
                }
            }
            finally
            {
                File.WriteAllBytes(servedUninstaller, servedBytes);
            }
        }

        [Fact]
        public void CancelOnStandardInputCancelsTheDownload()
        {
            _feed.Stop();
            // A listener on the feed's port that never answers keeps the download waiting, so only
            // the cancel request can end it.
            var silentFeed = new TcpListener(IPAddress.Loopback, 48121);
            silentFeed.Start();
            try
            {
                using (var setup = new SetupRun())
                {
                    // The callback writes CANCEL to standard input once CANCEL_ENABLED appears.
                    var exitCode = setup.Run("/silent", line => line == "CANCEL_ENABLED" ? "CANCEL" : null);

                    Assert.Equal(SetupError.Cancelled.Code, exitCode);
                    // After cancel is disabled, no new action may start.
                    Assert.DoesNotContain("CANCEL_DISABLED" + Environment.NewLine + "ACTION_START", setup.Output);
                    Assert.False(Directory.Exists(setup.VersionFolder("1.0.0.0")));
                }
            }
            finally
            {
                silentFeed.Stop();
                _feed.Start();
            }
        }

        [Fact]
        public void SecondEngineSeesTheSetupInProgress()
        {
            using (var folder = new TempFolder())
            {
                var context = new TestSetupContext(new TestFileSystem(folder.Path));
                AssertSecondEngineSeesTheSetupInProgress(context);
            }
        }

        private static void AssertSecondEngineSeesTheSetupInProgress(ISetupContext context)
        {
            // Two engines on one context: the first holds the single-instance lock and the second
            // sees it. After both are disposed, a new engine finds it free again.
            using (var first = new SilentSetupEngine(context, TextWriter.Null, new StringReader("")))
            {
                Assert.False(first.IsSingleInstanceRunning);

                using (var second = new SilentSetupEngine(context, TextWriter.Null, new StringReader("")))
                {
                    Assert.True(second.IsSingleInstanceRunning);
                    // ErrorScenario makes Execute return the error it was given.
                    Assert.Equal(SetupError.SetupInProgress, second.Execute(new ErrorScenario(SetupError.SetupInProgress, context, second)));
                }
            }

            using (var afterwards = new SilentSetupEngine(context, TextWriter.Null, new StringReader("")))
            {
                Assert.False(afterwards.IsSingleInstanceRunning);
            }
        }

        [Fact]
        public void UnexpectedFailureEndsAsAnUnhandledExceptionAndIsReported()
        {
            using (var folder = new TempFolder())
            {
                var reportEngine = new ReportEngineDouble();
                var context = new TestSetupContext(new TestFileSystem(folder.Path), reportEngine);
                var failure = new InvalidOperationException("unexpected");
                using (var engine = new SilentSetupEngine(context, TextWriter.Null, new StringReader("")))
                {
                    // An exception from the scenario becomes UnhandledException. The error keeps
                    // the same exception object, and the report engine receives it too.
                    var error = engine.Execute(new ScenarioDouble(() => throw failure));

                    Assert.Equal(SetupError.UnhandledException, error);
                    Assert.Same(failure, error.Exception);
                    Assert.Same(failure, reportEngine.Exception);
                    Assert.EndsWith("Error STcdunexpected", error.Format("zaldeRia Demo"));
                }
            }
        }

        [Fact]
        public void LogOutputPathWritesTheLogThere()
        {
            using (var setup = new SetupRun())
            {
                var logPath = Path.Combine(setup.Home, "logs", "setup.log");

                // The path is quoted on the command line. The log must record the exit code and
                // web client entries.
                Assert.Equal(0, setup.Run($"/silent /log-output-path \"{logPath}\""));

                var log = File.ReadAllText(logPath);
                Assert.Contains("Setup finished with code 0", log);
                Assert.Contains("INFO ProductWebClient:", log);
            }
        }
    }
}
