/*
 * Tests ClickOnceUninstaller against a ClickOnce registry layout built by hand under
 * HKEY_CURRENT_USER, which holds two applications: one to remove and one that must survive. Every
 * entry key the test adds carries a random suffix. That lets SubKeys ignore other entries under
 * the same parents and lets Dispose delete only what the test made. The single test finds the
 * uninstall entry by assembly name, uninstalls it, and then checks the shortcuts, the uninstall
 * entries and each store area.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;
using zaldeRia.Setup.ClickOnce;

namespace zaldeRia.Setup.Tests
{
    public class ClickOnceUninstallerTests : IDisposable
    {
        private const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string DeploymentPath = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment";
        private const string StorePath = DeploymentPath + @"\SideBySide\2.0";

        /// <summary>
        /// Eight hexadecimal characters, new for each test instance, appended to every entry key
        /// name.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly RegistryCleanup _registryCleanup = new RegistryCleanup(Microsoft.Win32.Registry.CurrentUser, UninstallPath, StorePath);
        private readonly TempFolder _folder = new TempFolder();

        private string AssemblyName => $"Legacy{_id}.application";
        /// <summary>
        /// Identity embeds AssemblyName after the '#'. OtherIdentity does not contain it, so only
        /// the legacy entry should match the lookup.
        /// </summary>
        private string Identity => $"http://legacy.example/Legacy.application#{AssemblyName}, Culture=neutral, PublicKeyToken=0000000000000000, processorArchitecture=msil";
        private string OtherIdentity => $"Other{_id}.application, Culture=neutral, PublicKeyToken=0000000000000000";
        private string Key(string name) => name + _id;

        [Fact]
        public void RemovesTheLegacyInstallationAndReportsItsShortcuts()
        {
            // Uninstall entries hold the identity in a string value named ShortcutAppId.
            WriteString($@"{UninstallPath}\{Key("legacy")}", "ShortcutAppId", Identity);
            WriteString($@"{UninstallPath}\{Key("other")}", "ShortcutAppId", OtherIdentity);

            // The mark graph: root belongs to the legacy app, dependant implies only root, shared
            // implies both root and othermark, and othermark belongs to the other app. After the
            // uninstall, root and dependant must be gone, while shared stays but loses its root
            // implication.
            WriteAscii($@"{StorePath}\Marks\{Key("root")}", "appid", Identity);
            WriteAscii($@"{StorePath}\Marks\{Key("dependant")}", "implication!" + Key("root"), "x");
            WriteAscii($@"{StorePath}\Marks\{Key("shared")}", "implication!" + Key("root"), "x");
            WriteAscii($@"{StorePath}\Marks\{Key("shared")}", "implication!" + Key("othermark"), "x");
            WriteAscii($@"{StorePath}\Marks\{Key("othermark")}", "appid", OtherIdentity);
            foreach (var mark in new[] { "root", "dependant", "shared", "othermark" })
            {
                // Each mark gets a matching Components key, and the same survivors are expected
                // there.
                Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"{StorePath}\Components\{Key(mark)}").Dispose();
            }
            // The remaining store areas each hold one legacy entry and one other entry, and only
            // the legacy ones should be removed.
            WriteAscii($@"{StorePath}\PackageMetadata\{Key("guid")}\{Key("package")}", "appid", Identity);
            WriteAscii($@"{StorePath}\PackageMetadata\{Key("guid")}\{Key("otherpackage")}", "appid", OtherIdentity);
            WriteAscii($@"{StorePath}\StateManager\Applications\{Key("app")}", "identity", Identity);
            WriteAscii($@"{StorePath}\StateManager\Applications\{Key("otherapp")}", "identity", OtherIdentity);
            WriteAscii($@"{StorePath}\StateManager\Families\{Key("family")}", "LastRunVersion", Identity);
            WriteAscii($@"{StorePath}\StateManager\Families\{Key("otherfamily")}", "LastRunVersion", OtherIdentity);
            WriteAscii($@"{StorePath}\Visibility\{Key("visibility")}", "identity", Identity);
            WriteAscii($@"{StorePath}\Visibility\{Key("othervisibility")}", "identity", OtherIdentity);

            var fileSystem = new TestFileSystem(_folder.Path);
            var shortcut = Path.Combine(fileSystem.UserDesktopFolderPath, "Legacy.appref-ms");
            var otherShortcut = Path.Combine(fileSystem.UserProgramsFolderPath, "Other.appref-ms");
            // The shortcut files contain the identities. Only the file holding Identity should be
            // deleted.
            File.WriteAllText(shortcut, Identity);
            File.WriteAllText(otherShortcut, OtherIdentity);

            var section = ClickOnceUninstaller.FindUninstallSection(AssemblyName);
            Assert.Equal(Identity, section.ShortcutAppId);

            new ClickOnceUninstaller(fileSystem).Uninstall(section, out var clickOnceShortcuts);

            // The reported removed shortcut is Legacy.lnk in the desktop folder, not the
            // .appref-ms file that was written.
            Assert.Equal(new[] { Path.Combine(fileSystem.UserDesktopFolderPath, "Legacy.lnk") }, clickOnceShortcuts.RemovedShortcutPaths);
            Assert.False(File.Exists(shortcut));
            Assert.True(File.Exists(otherShortcut));
            // Once the app is uninstalled, the lookup by assembly name finds nothing.
            Assert.Null(ClickOnceUninstaller.FindUninstallSection(AssemblyName));
            Assert.False(Exists($@"{UninstallPath}\{Key("legacy")}"));
            Assert.True(Exists($@"{UninstallPath}\{Key("other")}"));

            Assert.Equal(new[] { Key("othermark"), Key("shared") }, SubKeys($@"{StorePath}\Marks"));
            Assert.Equal(new[] { Key("othermark"), Key("shared") }, SubKeys($@"{StorePath}\Components"));
            using (var shared = Microsoft.Win32.Registry.CurrentUser.OpenSubKey($@"{StorePath}\Marks\{Key("shared")}"))
            {
                Assert.Equal(new[] { "implication!" + Key("othermark") }, shared.GetValueNames());
            }
            Assert.Equal(new[] { Key("otherpackage") }, SubKeys($@"{StorePath}\PackageMetadata\{Key("guid")}"));
            Assert.Equal(new[] { Key("otherapp") }, SubKeys($@"{StorePath}\StateManager\Applications"));
            Assert.Equal(new[] { Key("otherfamily") }, SubKeys($@"{StorePath}\StateManager\Families"));
            Assert.Equal(new[] { Key("othervisibility") }, SubKeys($@"{StorePath}\Visibility"));
        }

        private static void WriteString(string keyPath, string name, string value)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath))
            {
                key.SetValue(name, value, RegistryValueKind.String);
            }
        }

        private static void WriteAscii(string keyPath, string name, string value)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath))
            {
                // Store values are written as ASCII bytes in binary values, unlike the string
                // value used for uninstall entries.
                key.SetValue(name, Encoding.ASCII.GetBytes(value), RegistryValueKind.Binary);
            }
        }

        private static bool Exists(string keyPath)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath))
            {
                return key != null;
            }
        }

        private string[] SubKeys(string keyPath)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath))
            {
                // Keeps only this test's keys and sorts them, so the assertions can compare arrays
                // in a fixed order.
                return key.GetSubKeyNames().Where(n => n.EndsWith(_id)).OrderBy(n => n).ToArray();
            }
        }

        public void Dispose()
        {
            // false: a key that the uninstaller already deleted raises no error.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree($@"{UninstallPath}\{Key("legacy")}", false);
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree($@"{UninstallPath}\{Key("other")}", false);
            foreach (var parent in new[] { "Marks", "Components", "PackageMetadata", @"StateManager\Applications", @"StateManager\Families", "Visibility" })
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey($@"{StorePath}\{parent}", true))
                {
                    // A parent key that does not exist is skipped, and only keys with this test's
                    // suffix are deleted.
                    foreach (var name in key?.GetSubKeyNames().Where(n => n.EndsWith(_id)) ?? Enumerable.Empty<string>())
                    {
                        key.DeleteSubKeyTree(name);
                    }
                }
            }
            _registryCleanup.Dispose();
            _folder.Dispose();
        }
    }
}
