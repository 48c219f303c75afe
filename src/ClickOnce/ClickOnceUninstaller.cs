/*
 * Finds a product's per-user uninstall entry by assembly name and removes that installation in
 * three ordered steps: shortcuts, deployment-store registry keys, and finally the uninstall entry
 * itself. The uninstall entry is deleted last, after the other steps have used the section. The
 * shortcut step's result is handed back to the caller only after all steps have run.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using zaldeRia.Setup.ClickOnce.Steps;
using zaldeRia.Setup.FileSystem;
using zaldeRia.Setup.Registry;

namespace zaldeRia.Setup.ClickOnce
{
    public class ClickOnceUninstaller
    {
        private readonly ISetupFileSystem _fileSystem;

        public ClickOnceUninstaller(ISetupFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public static IUninstallSection FindUninstallSection(string assemblyName)
        {
            using (var uninstallRootKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallSectionBuilder.UninstallRegistryPath))
            {
                // Returns null when the Uninstall key is missing or no entry matches. Names are
                // compared exactly, so the match is case-sensitive. FirstOrDefault runs the lazy
                // query while the key is still open, before it is disposed.
                return uninstallRootKey?
                    .GetSubKeyNames()
                    .Select(sectionName => new UninstallSection(sectionName))
                    .FirstOrDefault(section => ClickOnceAssemblyName.TryGetAssemblyName(section, out var assemblyNameCandidate) && assemblyNameCandidate == assemblyName);
            }
        }

        public void Uninstall(IUninstallSection uninstallSection, out ClickOnceShortcuts clickOnceShortcuts)
        {
            var removeStartMenuEntry = new RemoveStartMenuEntry(uninstallSection, _fileSystem);

            var steps = new List<IUninstallStep>
            {
                removeStartMenuEntry,
                new RemoveRegistryKeys(uninstallSection),
                new RemoveUninstallEntry(uninstallSection)
            };

            // Steps run in list order. A step that throws stops the remaining steps, and the
            // exception reaches the caller.
            steps.ForEach(s => s.Execute());

            clickOnceShortcuts = removeStartMenuEntry.ClickOnceShortcuts;
        }
    }
}
