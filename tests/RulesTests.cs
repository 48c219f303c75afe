using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using zaldeRia.Setup.ClickOnce;
using zaldeRia.Setup.FileSystem;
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

                Assert.Throws<IOException>(() => service.MoveFolder(source, target, false));
                Assert.False(new FileOperations(service).TryToMoveFolder(source, target));
                Assert.True(File.Exists(Path.Combine(source, "new.txt")));

                service.MoveFolder(source, target, true);

                Assert.False(Directory.Exists(source));
                Assert.Equal(new[] { "new.txt" }, Directory.GetFiles(target).Select(Path.GetFileName));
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

                Assert.Equal(0, zip.Encode(folder.Combine("files.zip"), ZipCompressionLevel.Ultra, Path.Combine(input, "a.txt"), Path.Combine(input, "sub", "b.txt")));
                Assert.Equal(0, zip.EncodeDirectoryContent(folder.Combine("folder.zip"), ZipCompressionLevel.Store, input));
                using (var archive = ZipFile.OpenRead(folder.Combine("folder.zip")))
                {
                    Assert.Equal(new[] { "a.txt", "sub/b.txt" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
                }

                Directory.CreateDirectory(folder.Combine("out"));
                File.WriteAllText(folder.Combine("out", "a.txt"), "stale");
                Assert.Equal(0, zip.Decode(folder.Combine("files.zip"), folder.Combine("out")));
                Assert.Equal(0, zip.Decode(folder.Combine("folder.zip"), folder.Combine("out")));

                Assert.Equal("alpha", File.ReadAllText(folder.Combine("out", "a.txt")));
                Assert.Equal("beta", File.ReadAllText(folder.Combine("out", "b.txt")));
                Assert.Equal("beta", File.ReadAllText(folder.Combine("out", "sub", "b.txt")));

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

                Assert.True(tool.TrySetIsNetworkDeployed(true));
                Assert.True(tool.TrySetIsNetworkDeployed(false));

                var settings = XDocument.Load(configPath).Root.Element("appSettings").Elements("add").ToArray();
                Assert.Equal(new[] { "other", SetupSharedNames.IsNetworkDeployedAppSettingsKeyName }, settings.Select(s => (string)s.Attribute("key")));
                Assert.Equal("false", (string)settings[1].Attribute("value"));

                Assert.False(new AppConfigTool(folder.Combine("missing.config")).TrySetIsNetworkDeployed(true));
            }
        }
    }
}
