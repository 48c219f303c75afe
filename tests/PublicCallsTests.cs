/*
 * Tests registry, file, hashing, manifest and root-URL services one at a time. Registry tests
 * write under real HKCU or HKLM keys and pass every key they touch to RegistryCleanup. The hashing
 * test uses the shared Feed fixture, which serves files over HTTP at a local base URI. The other
 * tests work in memory or in a temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.Win32;
using Xunit;
using zaldeRia.Setup.FileSystem;
using zaldeRia.Setup.Metadata;
using zaldeRia.Setup.Registry;
using zaldeRia.Setup.Shared;
using zaldeRia.Setup.Statistics;
using zaldeRia.Setup.Web;

namespace zaldeRia.Setup.Tests
{
    public class FileAssociationProviderTests
    {
        [Fact]
        public void WritesAndReadsBackAnExtensionsProgIds()
        {
            // The first 8 hex characters of a new GUID make the key names unique for each run.
            var id = Guid.NewGuid().ToString("N").Substring(0, 8);
            var extension = ".zdt" + id;
            // Cleanup gets the extension key and both ProgId keys, which are all created below.
            using (new RegistryCleanup(Microsoft.Win32.Registry.CurrentUser, $@"Software\Classes\{extension}",
                       $@"Software\Classes\zaldeRia.Document{id}", $@"Software\Classes\zaldeRia.Other{id}"))
            {
                var provider = new FileAssociationProvider();
                // Resolving an unwritten ProgId gives an object with Exists false, not null.
                var document = provider.ResolveProgId("zaldeRia.Document" + id);
                var other = provider.ResolveProgId("zaldeRia.Other" + id);
                Assert.False(document.Exists);
                document.OpenCommand = "\"launcher.exe\" \"%1\"";
                document.DefaultIcon = "icon.ico,0";
                // The ProgId is written before the association points to it, so the read-back
                // association can resolve its command and icon.
                document.Write();

                var association = provider.ResolveFileAssociation(extension);
                Assert.False(association.Exists);
                association.DefaultProgId = document;
                // other is added, written, removed and written again. The read-back then shows
                // that removing and writing deletes the registry entry, not only the in-memory
                // one.
                association.AddOpenWith(document);
                association.AddOpenWith(other);
                association.Write();
                association.RemoveOpenWith(other);
                association.Write();

                var readBack = provider.ResolveFileAssociation(extension);
                Assert.True(readBack.Exists);
                Assert.Equal(document.ProgId, readBack.DefaultProgId.ProgId);
                Assert.Equal("\"launcher.exe\" \"%1\"", readBack.DefaultProgId.OpenCommand);
                Assert.Equal("icon.ico,0", readBack.DefaultProgId.DefaultIcon);
                Assert.True(readBack.ContainsOpenWith(document));
                Assert.False(readBack.ContainsOpenWith(other));

                association.AddOpenWith(other);
                association.Write();
                // readBack was loaded before this write through a different object, so it needs
                // Reload to see other.
                readBack.Reload();
                Assert.True(readBack.ContainsOpenWith(other));

                // Removing through readBack deletes the extension key. After Reload, association
                // reports no key, no default ProgId and no OpenWith entries.
                readBack.Remove();
                association.Reload();
                Assert.False(association.Exists);
                Assert.Null(association.DefaultProgId);
                Assert.False(association.ContainsOpenWith(document));
                document.Remove();
                Assert.False(provider.ResolveFileAssociation(extension).Exists);
                // After the ProgId key is removed, resolving it again gives a null OpenCommand.
                Assert.Null(provider.ResolveProgId(document.ProgId).OpenCommand);
            }
        }
    }

    public class DotNetVersionsDetectorTests
    {
        private const string NdpPath = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";

        [Fact]
        public void ReadsTheLatestFrameworkFromTheNdpKeys()
        {
            var localMachine = Microsoft.Win32.Registry.LocalMachine;
            // Each step adds one value and expects the newest framework: nothing gives "unknown",
            // then v3.5 SP1, then v4 Client, then v4 Full, then Full with a Release value reported
            // as 4.7.2 or 4.8. Only 528040 sets Is48OrHigher.
            using (new RegistryCleanup(localMachine, NdpPath))
            {
                var detector = new DotNetVersionsDetector();
                Assert.Equal("unknown", detector.GetLatestVersion().Version);

                SetValue(@"v3.5", "SP", 1);
                Assert.Equal("v3.5_sp1", detector.GetLatestVersion().Version);

                SetValue(@"v4\Client", "Install", 1);
                Assert.Equal("4.0 Client Profile", detector.GetLatestVersion().Version);

                SetValue(@"v4\Full", "Install", 1);
                Assert.Equal("4.0 Full Profile", detector.GetLatestVersion().Version);

                SetValue(@"v4\Full", "Release", 461808);
                var net472 = detector.GetLatestVersion();
                Assert.Equal(("4.7.2", 461808, false), (net472.Version, net472.ReleaseKey, net472.Is48OrHigher));

                SetValue(@"v4\Full", "Release", 528040);
                var net48 = detector.GetLatestVersion();
                Assert.Equal(("4.8", 528040, true), (net48.Version, net48.ReleaseKey, net48.Is48OrHigher));
            }
        }

        /// <summary>
        /// CreateSubKey opens or creates the whole path, including missing parents. The key is
        /// disposed after each value is written.
        /// </summary>
        private static void SetValue(string versionKey, string name, int value)
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey($@"{NdpPath}\{versionKey}"))
            {
                key.SetValue(name, value);
            }
        }
    }

    public class SetupVersionFileTests
    {
        [Fact]
        public void ParsesWhatItWritesAndRefusesMalformedText()
        {
            // Round trip: the text from ToString must parse back to the same version and hash.
            var written = new ZaldeRiaVersion("1.2.3.4", "5C0AD069").ToString();

            Assert.True(ZaldeRiaVersion.TryParse(written, out var version));
            Assert.True(version.IsCorrect);
            Assert.Equal((new Version(1, 2, 3, 4), "5C0AD069"), (version.Version, version.ImmutableSimplifiedBrokerNameHash));

            // A single line without a hash fails to parse. A bad first line still parses but gives
            // IsCorrect false, so TryParse checks the line layout and IsCorrect checks the
            // version.
            Assert.False(ZaldeRiaVersion.TryParse("1.2.3.4", out _));
            Assert.True(ZaldeRiaVersion.TryParse("not a version" + Environment.NewLine + "5C0AD069", out var malformed));
            Assert.False(malformed.IsCorrect);

            // Product and edition names are lower-cased and joined with hyphens. The version file
            // name adds ".version".
            Assert.Equal("zalderiademo-demo-setup.exe", SetupFileSystem.GetSetupFileName("zaldeRiaDemo", "Demo"));
            Assert.Equal("zalderiademo-demo-setup.exe.version", SetupFileSystem.GetSetupVersionFileName("zaldeRiaDemo", "Demo"));
        }
    }

    /// <summary>
    /// Sharing the "Feed" collection gives this class the same FeedFixture as the silent install
    /// tests, and xUnit does not run the two in parallel while that class stops and changes the
    /// feed.
    /// </summary>
    [Collection("Feed")]
    public class HashingServiceTests
    {
        private readonly FeedFixture _feed;

        public HashingServiceTests(FeedFixture feed)
        {
            _feed = feed;
        }

        [Fact]
        public void VerifiesAFileAgainstTheServedHash()
        {
            using (var folder = new TempFolder())
            {
                var file = folder.Combine("file.txt");
                File.WriteAllText(file, "payload");
                Directory.CreateDirectory(_feed.ServedPath("hashes"));
                // The hash is served under the relative path plus ".sha1", so VerifyHash is
                // expected to fetch that file for "hashes/file.txt".
                File.WriteAllText(_feed.ServedPath("hashes/file.txt.sha1"), HashingService.ComputeFileHash(file).ToUpperInvariant());
                var hashing = new HashingService();

                hashing.VerifyHash(file, FeedFixture.BaseUri, "hashes/file.txt");

                File.WriteAllText(file, "tampered");
                // Once the content changes, the hash no longer matches. VerifyHash throws a plain
                // Exception whose message starts with the full URL from the base URI and relative
                // path.
                var mismatch = Assert.Throws<Exception>(() => hashing.VerifyHash(file, FeedFixture.BaseUri, "hashes/file.txt"));
                Assert.StartsWith("Hash mismatch in path http://127.0.0.1:48121/hashes/file.txt", mismatch.Message);
            }
        }
    }

    public class ManifestTests
    {
        [Fact]
        public void WrittenManifestReadsBackWithEveryFieldAndEntry()
        {
            var manifest = Manifest.GetFromExecutingAssembly();
            Assert.Equal(new Version(1, 0, 0, 0), manifest.GetVersion());
            Assert.Equal(5, manifest.Entries.Length);

            var stream = new MemoryStream();
            // Written with Manifest.Write and read with a plain XmlSerializer, so Write's output
            // must match that serializer's format.
            manifest.Write(stream);
            stream.Position = 0;
            var readBack = (Manifest)new XmlSerializer(typeof(Manifest)).Deserialize(stream);

            // Reflection compares every public instance string or int field, so new fields of
            // those types are covered without changing the test. The source entries and Entries
            // are compared through Describe.
            foreach (var field in typeof(Manifest).GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.FieldType == typeof(string) || f.FieldType == typeof(int)))
            {
                Assert.Equal(field.GetValue(manifest), field.GetValue(readBack));
            }
            Assert.Equal(Describe(new[] { manifest.SourceX64, manifest.SourceX86 }.Concat(manifest.Entries)),
                Describe(new[] { readBack.SourceX64, readBack.SourceX86 }.Concat(readBack.Entries)));
        }

        /// <summary>
        /// Flattens each entry to one string, with targets joined by commas, so whole sequences can
        /// be compared with Assert.Equal.
        /// </summary>
        private static IEnumerable<string> Describe(IEnumerable<ManifestEntry> entries) =>
            entries.Select(e => $"{e.RelativeUri}|{e.Hash}|{e.Size}|{e.Platform}|{string.Join(",", e.Targets)}").ToArray();
    }

    public class BestRootUrlServiceTests
    {
        [Fact]
        public void MovesToTheNextRootAfterAFailureAndBackToAllOnceEveryOneIsBad()
        {
            // Trace of the expected used list: the first call tries first and fails, and the next
            // two use second. The fourth fails on second, so both roots have failed, and the fifth
            // starts over at first. The count stays 2.
            var service = new BestRootUrlService(new[] { "http://first/", "http://second/" });
            var used = new List<string>();
            string Fail(string root) { used.Add(root); throw new InvalidOperationException(); }
            string Succeed(string root) { used.Add(root); return root; }

            Assert.Throws<InvalidOperationException>(() => service.ExecuteWithBestRootUrl(Fail));
            service.ExecuteWithBestRootUrl(Succeed);
            service.ExecuteWithBestRootUrl(Succeed);
            Assert.Throws<InvalidOperationException>(() => service.ExecuteWithBestRootUrl(Fail));
            service.ExecuteWithBestRootUrl(Succeed);

            Assert.Equal(new[] { "http://first/", "http://second/", "http://second/", "http://second/", "http://first/" }, used);
            Assert.Equal(2, service.RootUrlsCount);
        }
    }
}
