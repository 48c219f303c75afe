/*
 * Test helpers that give each test its own temporary folders and outside processes: a disposable
 * temp folder, a lookup of the repository root, a fixture that runs the Python feed script over a
 * temporary tree, and a runner that starts the built setup program under Mono with HOME redirected
 * and reads and writes its registry files there. The second namespace supplies in-process
 * implementations of the setup interfaces: a file system rooted in a temp folder, a context with
 * the embedded manifest, a registry cleanup, a report engine whose troubleshooting result the test
 * controls, and a scenario that runs a given action.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using zaldeRia.Setup;

namespace zaldeRia.Setup.Tests
{
    /// <summary>
    /// Creates a uniquely named folder under the system temp path on construction and deletes it
    /// with all its contents on Dispose.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            // The GUID in "N" form (32 hex digits, no hyphens) gives each instance its own folder,
            // so tests running in parallel do not share files.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zaldeRia.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        /// <summary>
        /// Puts Path in front of the given parts, so Combine("a", "b") yields Path/a/b; with no
        /// parts it returns Path itself.
        /// </summary>
        public string Combine(params string[] parts) => System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());

        public void Dispose()
        {
            // Only an IOException, such as a file still held open, is swallowed; the folder is
            // then left behind instead of failing the test. Other exceptions still propagate.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }

    public static class Repository
    {
        /// <summary>
        /// Recomputed on each access by walking up from the test binary's base directory until a
        /// folder containing stubs/feed.py is found.
        /// </summary>
        public static string Root
        {
            get
            {
                var folder = AppContext.BaseDirectory;
                while (!File.Exists(System.IO.Path.Combine(folder, "stubs", "feed.py")))
                {
                    // GetParent returns null above the file system root, so the search ends with
                    // an exception instead of looping forever.
                    folder = Directory.GetParent(folder)?.FullName ?? throw new InvalidOperationException("stubs/feed.py not found");
                }
                return folder;
            }
        }

        public static string FeedFile(string name) => System.IO.Path.Combine(Root, "stubs", "feed", name);
    }

    /// <summary>The download feed stand-in (stubs/feed.py), serving a tree laid out in a temporary folder.</summary>
    public sealed class FeedFixture : IDisposable
    {
        /// <summary>
        /// Start passes the script only the folder to serve, not this address.
        /// </summary>
        public const string BaseUri = "http://127.0.0.1:48121/";

        private readonly TempFolder _root = new TempFolder();
        private Process _server;

        /// <summary>
        /// The server starts in the constructor; Stop and Start can be called later to take the
        /// feed down and bring it back within one test.
        /// </summary>
        public FeedFixture() => Start();

        public string Root => _root.Path;

        /// <summary>
        /// Maps a URI path relative to BaseUri onto the served tree, e.g. "app/v1/x.zip" becomes
        /// Root/app/v1/x.zip with the platform's separator.
        /// </summary>
        public string ServedPath(string relativeUri) => System.IO.Path.Combine(Root, relativeUri.Replace('/', System.IO.Path.DirectorySeparatorChar));

        public void Start()
        {
            _server = Process.Start(new ProcessStartInfo("python3", $"\"{System.IO.Path.Combine(Repository.Root, "stubs", "feed.py")}\" \"{Root}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the script prints its first line and treats a line starting with
            // "serving" as readiness, so tests do not connect too early; if the script exits
            // first, ReadLine returns null and this throws.
            var line = _server.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("serving"))
            {
                throw new InvalidOperationException("The feed did not start: " + line);
            }
        }

        public void Stop()
        {
            _server.Kill();
            _server.WaitForExit();
            _server.Dispose();
        }

        public void Dispose()
        {
            // The server is stopped before its folder is deleted.
            Stop();
            _root.Dispose();
        }
    }

    /// <summary>Runs the built program under Mono with HOME in a temporary folder, so that its files and registry stay there.</summary>
    public sealed class SetupRun : IDisposable
    {
        private readonly TempFolder _home = new TempFolder();

        public string Home => _home.Path;

        /// <summary>
        /// The three last segments match the product folder that TestFileSystem builds under its
        /// root.
        /// </summary>
        public string ProductFolder => _home.Combine(".local", "share", "Teldalio", "zaldeRia Demo", "5C0AD069");

        /// <summary>
        /// VersionFolder("1.2") gives ProductFolder/app_1.2.
        /// </summary>
        public string VersionFolder(string version) => System.IO.Path.Combine(ProductFolder, "app_" + version);

        public int ExitCode { get; private set; }
        public string Output { get; private set; }
        public string Error { get; private set; }

        /// <summary>
        /// Starts the program, returns its exit code and keeps the output, error text and exit code
        /// on this instance.
        /// </summary>
        public int Run(string arguments, Func<string, string> answer = null)
        {
            var startInfo = new ProcessStartInfo("mono", $"\"{typeof(Program).Assembly.Location}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Home
            };
            // HOME points at the temp folder and every XDG_ variable is removed, so paths that
            // would come from those variables fall back to defaults under this HOME. ToArray
            // copies the names first because removing entries while enumerating Keys would break
            // the enumeration.
            startInfo.EnvironmentVariables["HOME"] = Home;
            foreach (var name in startInfo.EnvironmentVariables.Keys.Cast<string>().Where(n => n.StartsWith("XDG_")).ToArray())
            {
                startInfo.EnvironmentVariables.Remove(name);
            }

            using (var process = Process.Start(startInfo))
            {
                var output = new StringBuilder();
                // Standard error is drained in the background while standard output is read line
                // by line; reading both in sequence could block if the child filled the error
                // pipe.
                var error = process.StandardError.ReadToEndAsync();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    output.AppendLine(line);
                    // The callback sees each output line; a non-null reply is written to standard
                    // input as a line. A prompt reaches it only once it ends with a newline, since
                    // ReadLine waits for one.
                    var reply = answer?.Invoke(line);
                    if (reply != null)
                    {
                        process.StandardInput.WriteLine(reply);
                        process.StandardInput.Flush();
                    }
                }

                // Waits up to 120000 ms (two minutes) after output closes; the read loop above has
                // no time limit of its own.
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    throw new TimeoutException("Setup did not finish");
                }

                Output = output.ToString();
                // Result waits for the background read of standard error to finish.
                Error = error.Result;
                return ExitCode = process.ExitCode;
            }
        }

        /// <summary>The values of a HKCU key in Mono's registry files under this run's HOME.</summary>
        public Dictionary<string, string> ReadRegistry(string keyPath)
        {
            // A missing values file gives an empty dictionary; duplicate value names would make
            // ToDictionary throw.
            var file = RegistryValuesFile(keyPath);
            return File.Exists(file)
                ? XDocument.Load(file).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value)
                : new Dictionary<string, string>();
        }

        /// <summary>
        /// Overwrites the key's whole values file, so afterwards the key holds only this one string
        /// value. Name and value are XML-escaped.
        /// </summary>
        public void WriteRegistryString(string keyPath, string name, string value)
        {
            var file = RegistryValuesFile(keyPath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            File.WriteAllText(file, $"<values>\n<value name=\"{SecurityElement.Escape(name)}\"\ntype=\"string\">{SecurityElement.Escape(value)}</value>\n</values>");
        }

        /// <summary>
        /// Example: "Software\Foo" becomes Home/.mono/registry/CurrentUser/software/foo/values.xml,
        /// lower-cased and split on backslashes.
        /// </summary>
        private string RegistryValuesFile(string keyPath) =>
            System.IO.Path.Combine(new[] { Home, ".mono", "registry", "CurrentUser" }
                .Concat(keyPath.ToLowerInvariant().Split('\\')).Concat(new[] { "values.xml" }).ToArray());

        public void Dispose() => _home.Dispose();
    }
}

namespace zaldeRia.Setup.Tests
{
    using Microsoft.Win32;
    using zaldeRia.Setup.Diagnostic;
    using zaldeRia.Setup.FileSystem;
    using zaldeRia.Setup.Metadata;
    using zaldeRia.Setup.Registry;
    using zaldeRia.Setup.Web;

    /// <summary>A setup file system whose folders all lie in a temporary folder.</summary>
    public class TestFileSystem : ISetupFileSystem
    {
        /// <summary>
        /// Every path is built from root, while EntryPath is the setup assembly itself. Only the
        /// desktop and programs folders are created here; the company, product, uninstall and
        /// launcher paths are left to the code under test.
        /// </summary>
        public TestFileSystem(string root, ISetupFileSystemService service = null)
        {
            CompanyFolderPath = System.IO.Path.Combine(root, "Teldalio");
            ProductFamilyFolderPath = System.IO.Path.Combine(CompanyFolderPath, "zaldeRia Demo");
            ProductFolderPath = System.IO.Path.Combine(ProductFamilyFolderPath, "5C0AD069");
            UserDesktopFolderPath = System.IO.Path.Combine(root, "Desktop");
            UserProgramsFolderPath = System.IO.Path.Combine(root, "Programs");
            EntryPath = typeof(Program).Assembly.Location;
            UninstallPath = System.IO.Path.Combine(ProductFolderPath, "uninstall.exe");
            LauncherPath = System.IO.Path.Combine(ProductFolderPath, "launcher.exe");
            // FileOperations is built on the same service, so a service passed in also backs file
            // operations.
            Service = service ?? new SetupFileSystemService();
            FileOperations = new FileOperations(Service);
            Directory.CreateDirectory(UserDesktopFolderPath);
            Directory.CreateDirectory(UserProgramsFolderPath);
        }

        public string CompanyFolderPath { get; }
        public string ProductFamilyFolderPath { get; }
        public string ProductFolderPath { get; }
        public string UserDesktopFolderPath { get; }
        public string UserProgramsFolderPath { get; }
        public string EntryPath { get; }
        public string UninstallPath { get; }
        public string LauncherPath { get; }
        public ISetupFileSystemService Service { get; }
        public IFileOperations FileOperations { get; }
    }

    /// <summary>The embedded manifest with a test file system and report engine.</summary>
    public class TestSetupContext : ISetupContext
    {
        public TestSetupContext(ISetupFileSystem fileSystem, ISetupReportEngine reportEngine = null)
        {
            FileSystem = fileSystem;
            // Without a report engine argument, a LogReportEngine is used.
            ReportEngine = reportEngine ?? new LogReportEngine();
        }

        public Manifest Manifest { get; } = Manifest.GetFromExecutingAssembly();
        public IUninstallSection UninstallSection => null;
        public ISetupFileSystem FileSystem { get; }
        public ISetupReportEngine ReportEngine { get; }

        /// <summary>
        /// Both web client factories throw NotSupportedException, so code reached through this
        /// context cannot download anything.
        /// </summary>
        public IRuntimeWebClient CreateRuntimeWebClient(string outputTempFolder, string platform, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public IProductWebClient CreateProductWebClient(string outputTempFolder, string alternativeSourceFolder, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
    }

    /// <summary>Removes, after a test, the outermost keys of the given paths that did not exist before it.</summary>
    public sealed class RegistryCleanup : IDisposable
    {
        private readonly RegistryKey _hive;
        private readonly string[] _createdRoots;

        /// <summary>
        /// Must be created before the test adds keys, because it records which keys are missing at
        /// that moment.
        /// </summary>
        public RegistryCleanup(RegistryKey hive, params string[] keyPaths)
        {
            _hive = hive;
            // Distinct removes repeats: "A\B\C" and "A\B\D" with A missing both give "A", which is
            // then deleted once.
            _createdRoots = keyPaths.Select(FirstMissingKey).Where(p => p != null).Distinct().ToArray();
        }

        /// <summary>
        /// Tries prefixes from shortest to longest: for "Software\A\B" with Software present but A
        /// absent, it returns "Software\A". It returns null when the full path already exists, so
        /// nothing is deleted for it.
        /// </summary>
        private string FirstMissingKey(string keyPath)
        {
            var parts = keyPath.Split('\\');
            for (var count = 1; count <= parts.Length; count++)
            {
                var path = string.Join("\\", parts.Take(count));
                using (var key = _hive.OpenSubKey(path))
                {
                    if (key == null)
                    {
                        return path;
                    }
                }
            }
            return null;
        }

        public void Dispose()
        {
            foreach (var root in _createdRoots)
            {
                // The false argument makes deletion quiet when the test already removed the key.
                _hive.DeleteSubKeyTree(root, false);
            }
        }
    }

    /// <summary>Records reports; troubleshooting completes when the test says so.</summary>
    public sealed class ReportEngineDouble : ISetupReportEngine
    {
        /// <summary>
        /// Single-use: every TroubleshootAsync call returns this same task, which the test
        /// completes or faults to finish the call.
        /// </summary>
        public TaskCompletionSource<object> Troubleshooting { get; } = new TaskCompletionSource<object>();
        public string Description { get; private set; }
        public Exception Exception { get; private set; }

        public Task ReportAsync(string description, Exception exception)
        {
            Description = description;
            Exception = exception;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The cancellation token is not observed; only the test's result ends the task.
        /// </summary>
        public Task TroubleshootAsync(string description, CancellationToken cancellationToken)
        {
            Description = description;
            return Troubleshooting.Task;
        }
    }

    public sealed class ScenarioDouble : zaldeRia.Setup.Scenarios.ISetupScenario
    {
        private readonly Action _run;

        public ScenarioDouble(Action run) => _run = run;

        public void Prepare()
        {
        }

        /// <summary>
        /// Prepare does nothing; Run only invokes the action given to the constructor.
        /// </summary>
        public void Run() => _run();
    }
}
