/*
 * Unit tests for assembly-name parsing, folder moves and removal, the uninstall registry entry,
 * zip encoding and decoding, and app config editing. Each test works in its own temp folder or on
 * a uniquely named registry key.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using zaldeRia.Setup.ClickOnce;
using zaldeRia.Setup.Errors;
using zaldeRia.Setup.FileSystem;
using zaldeRia.Setup.Metadata;
using zaldeRia.Setup.Registry;
using zaldeRia.Setup.Shared;
using zaldeRia.Setup.Tools;

namespace zaldeRia.Setup.Tests
{
    public class ClickOnceAssemblyNameTests
    {
        [Theory]
        [InlineData("http://host/App.application#App.application, Culture=neutral, PublicKeyToken=0", "App.application")]
        [InlineData("App.application, Culture=neutral", "App.application")]
        [InlineData("http://host/App.application#App.application", "App.application")]
        [InlineData("http://host/App.application#, Culture=neutral", null)]
        [InlineData("  ", null)]
        public void ParsesTheNameBetweenTheCodebaseAndTheFirstComma(string identity, string expected)
        {
            // The bool result must match whether a name is expected, and name is null on failure.
            // The name is the text after '#' up to the first comma, or from the start when there
            // is no '#'. An empty or blank name fails.
            Assert.Equal(expected != null, ClickOnceAssemblyName.TryParseAssemblyName(identity, out var name));
            Assert.Equal(expected, name);
        }
    }

    public class SetupFileSystemServiceTests
    {
        [Fact]
        public void MoveFolderRefusesAnExistingTargetUnlessOverwriting()
        {
            using (var folder = new TempFolder())
            {
                var service = new SetupFileSystemService();
                var source = folder.Combine("source");
                var target = folder.Combine("target");
                Directory.CreateDirectory(source);
                File.WriteAllText(Path.Combine(source, "new.txt"), "new");
                Directory.CreateDirectory(target);
                File.WriteAllText(Path.Combine(target, "old.txt"), "old");

                // The target already exists, so MoveFolder without overwrite throws IOException
                // and TryToMoveFolder returns false. The source stays intact.
                Assert.Throws<IOException>(() => service.MoveFolder(source, target, false));
                Assert.False(new FileOperations(service).TryToMoveFolder(source, target));
                Assert.True(File.Exists(Path.Combine(source, "new.txt")));

                // With overwrite, the source is gone and the target holds only new.txt, so the old
                // contents are replaced, not merged.
                service.MoveFolder(source, target, true);

                Assert.False(Directory.Exists(source));
                Assert.Equal(new[] { "new.txt" }, Directory.GetFiles(target).Select(Path.GetFileName));
            }
        }
    }

    public class ProductFolderManagerTests
    {
        /// <summary>The real service, except that no folder can be deleted, as when a file in it is in use.</summary>
        private sealed class InUseFoldersService : SetupFileSystemService, ISetupFileSystemService
        {
            /// <summary>
            /// Throws when throwOnError is set, otherwise returns false, and never deletes
            /// anything.
            /// </summary>
            public new bool DeleteFolder(string path, bool recursive, bool throwOnError) =>
                throwOnError ? throw new IOException($"A file in \"{path}\" is in use") : false;
        }

        [Fact]
        public void RemovingAVersionThatCannotBeDeletedThrowsOnlyWhenAsked()
        {
            using (var folder = new TempFolder())
            {
                var fileSystem = new TestFileSystem(folder.Path, new InUseFoldersService());
                var manager = new ProductFolderManager(Manifest.GetFromExecutingAssembly(), fileSystem);
                var version = new Version(1, 0, 0, 0);
                Directory.CreateDirectory(manager.GetFolderPath(version));

                // When asked to throw, RemoveVersion reports SetupException with
                // UnableToRemoveApplicationFiles. With false it returns quietly, although the
                // folder is still there.
                var error = Assert.Throws<SetupException>(() => manager.RemoveVersion(version, true));
                Assert.Equal(SetupError.UnableToRemoveApplicationFiles, error.Error);
                manager.RemoveVersion(version, false);
            }
        }
    }

    public class UninstallSectionTests
    {
        [Fact]
        public void WritesAVersionOfTwoComponentsAsFour()
        {
            var name = "zaldeRia.Tests." + Guid.NewGuid().ToString("N");
            using (new RegistryCleanup(Microsoft.Win32.Registry.CurrentUser, UninstallSectionBuilder.GetRelativeToBaseSectionPath(name)))
            {
                new UninstallSection(name) { DisplayName = "zaldeRia Demo", DisplayVersion = new Version(1, 2) }.Write();

                var readBack = new UninstallSection(name);
                Assert.True(readBack.Exists);
                Assert.Equal(new Version(1, 2, 0, 0), readBack.DisplayVersion);
            }
        }
    }

    public class ZipAlgorithmTests
    {
        [Fact]
        public void EncodedFilesAndFoldersDecodeToTheSameContent()
        {
            using (var folder = new TempFolder())
            {
                var zip = new ZipAlgorithm(new SetupFileSystemService());
                var input = folder.Combine("input");
                Directory.CreateDirectory(Path.Combine(input, "sub"));
                File.WriteAllText(Path.Combine(input, "a.txt"), "alpha");
                File.WriteAllText(Path.Combine(input, "sub", "b.txt"), "beta");

                // Both encoders return 0 on success. The folder archive stores paths relative to
                // the input folder with forward slashes.
                Assert.Equal(0, zip.Encode(folder.Combine("files.zip"), ZipCompressionLevel.Ultra, Path.Combine(input, "a.txt"), Path.Combine(input, "sub", "b.txt")));
                Assert.Equal(0, zip.EncodeDirectoryContent(folder.Combine("folder.zip"), ZipCompressionLevel.Store, input));
                using (var archive = ZipFile.OpenRead(folder.Combine("folder.zip")))
                {
                    Assert.Equal(new[] { "a.txt", "sub/b.txt" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
                }

                // The stale a.txt must be overwritten. files.zip holds bare names, so b.txt lands
                // at the top level, while folder.zip keeps sub/b.txt.
                Directory.CreateDirectory(folder.Combine("out"));
                File.WriteAllText(folder.Combine("out", "a.txt"), "stale");
                Assert.Equal(0, zip.Decode(folder.Combine("files.zip"), folder.Combine("out")));
                Assert.Equal(0, zip.Decode(folder.Combine("folder.zip"), folder.Combine("out")));

                Assert.Equal("alpha", File.ReadAllText(folder.Combine("out", "a.txt")));
                Assert.Equal("beta", File.ReadAllText(folder.Combine("out", "b.txt")));
                Assert.Equal("beta", File.ReadAllText(folder.Combine("out", "sub", "b.txt")));

                // An input that is not a zip throws InvalidDataException instead of returning a
                // nonzero code.
                Assert.Throws<InvalidDataException>(() => zip.Decode(Path.Combine(input, "a.txt"), folder.Combine("out")));
            }
        }
    }

    public class AppConfigToolTests
    {
        [Fact]
        public void SetsTheNetworkDeployedKeyInTheConfigFile()
        {
            using (var folder = new TempFolder())
            {
                var configPath = folder.Combine("app.dll.config");
                File.WriteAllText(configPath, "<configuration><appSettings><add key=\"other\" value=\"1\" /></appSettings></configuration>");
                var tool = new AppConfigTool(configPath);

                // The second call updates the same entry rather than adding one, since only two
                // add elements remain, and the value is written in lower case.
                Assert.True(tool.TrySetIsNetworkDeployed(true));
                Assert.True(tool.TrySetIsNetworkDeployed(false));

                var settings = XDocument.Load(configPath).Root.Element("appSettings").Elements("add").ToArray();
                Assert.Equal(new[] { "other", SetupSharedNames.IsNetworkDeployedAppSettingsKeyName }, settings.Select(s => (string)s.Attribute("key")));
                Assert.Equal("false", (string)settings[1].Attribute("value"));

                // A missing config file makes the tool return false instead of throwing.
                Assert.False(new AppConfigTool(folder.Combine("missing.config")).TrySetIsNetworkDeployed(true));
            }
        }
    }
}
