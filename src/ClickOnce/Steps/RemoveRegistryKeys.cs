/*
 * Deletes the per-user deployment-store entries that belong to one assembly name, which is read
 * from the uninstall section. Execute reads the name once and passes it to five removals. Each
 * removal opens its HKCU key writable and does nothing when the key is absent. Mark removal works
 * from a snapshot of marks that ClickOnceRegistry reads when this step is constructed, and it
 * follows the dependency links between marks. The other removals read a named string value on each
 * subkey, parse an assembly name from it, and delete the whole subkey tree on an exact match.
 */
using zaldeRia.Setup.ClickOnce.Registry;
using zaldeRia.Setup.Registry;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;

namespace zaldeRia.Setup.ClickOnce.Steps
{
    class RemoveRegistryKeys : IUninstallStep
    {
        private readonly ClickOnceRegistry _registry;
        private readonly IUninstallSection _uninstallSection;

        public RemoveRegistryKeys(IUninstallSection uninstallSection)
        {
            _uninstallSection = uninstallSection;
            // Reads all marks once, here in the constructor. Later registry deletions are not
            // reflected in this snapshot; only the in-memory edits made in
            // RemoveMarksAndComponents are.
            _registry = new ClickOnceRegistry();
        }

        public void Execute()
        {
            // If no assembly name can be derived from the section, no registry key is touched.
            if (!ClickOnceAssemblyName.TryGetAssemblyName(_uninstallSection, out var assemblyName))
                return;

            RemoveMarksAndComponents(assemblyName);
            RemovePackageMetadata(assemblyName);
            RemoveStateManagerApplications(assemblyName);
            RemoveStateManagerFamilies(assemblyName);
            RemoveStateManagerVisibility(assemblyName);
        }

        /// <summary>
        /// Visibility subkeys are matched by their "identity" value.
        /// </summary>
        private static void RemoveStateManagerVisibility(string assemblyName)
        {
            using (var stateManagerVisibility = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ClickOnceRegistry.VisibilityRegistryPath, true))
            {
                if (stateManagerVisibility == null)
                    return;

                RemoveSubKeysWithAssemblyName(stateManagerVisibility, propertyName: "identity", assemblyName);
            }
        }

        /// <summary>
        /// Family subkeys are matched by their "LastRunVersion" value, not by "identity".
        /// </summary>
        private static void RemoveStateManagerFamilies(string assemblyName)
        {
            using (var stateManagerFamilies = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ClickOnceRegistry.FamiliesRegistryPath, true))
            {
                if (stateManagerFamilies == null)
                    return;

                RemoveSubKeysWithAssemblyName(stateManagerFamilies, propertyName: "LastRunVersion", assemblyName);
            }
        }

        /// <summary>
        /// Application subkeys are matched by their "identity" value.
        /// </summary>
        private static void RemoveStateManagerApplications(string assemblyName)
        {
            using (var stateManagerApplications = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ClickOnceRegistry.ApplicationsRegistryPath, true))
            {
                if (stateManagerApplications == null)
                    return;

                RemoveSubKeysWithAssemblyName(stateManagerApplications, propertyName: "identity", assemblyName);
            }
        }

        /// <summary>
        /// Package metadata is two levels deep: each child key holds the subkeys that carry an
        /// "appid" value.
        /// </summary>
        private static void RemovePackageMetadata(string assemblyName)
        {
            using (var packageMetadata = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ClickOnceRegistry.PackageMetadataRegistryPath, true))
            {
                if (packageMetadata == null)
                    return;

                foreach (var guid in packageMetadata.GetSubKeyNames())
                {
                    using (var guidKey = packageMetadata.OpenSubKey(guid, true))
                    {
                        // OpenSubKey returns null for a subkey that no longer exists. That subkey
                        // is skipped.
                        if (guidKey == null)
                            continue;

                        RemoveSubKeysWithAssemblyName(guidKey, propertyName: "appid", assemblyName);
                    }
                }
            }
        }

        /// <summary>
        /// Subkeys that lack the value, or whose value does not parse as an assembly name, are
        /// kept. GetSubKeyNames returns an array up front, so deleting entries during the loop does
        /// not disturb the iteration.
        /// </summary>
        private static void RemoveSubKeysWithAssemblyName(RegistryKey parentKey, string propertyName, string assemblyName)
        {
            foreach (var subKeyName in parentKey.GetSubKeyNames())
            {
                using (var subKey = parentKey.OpenSubKey(subKeyName, true))
                {
                    if (subKey == null)
                        continue;

                    if (subKey.TryGetAsciiString(propertyName, out var propertyValue)
                        && ClickOnceAssemblyName.TryParseAssemblyName(propertyValue, out var assemblyNameCandidate)
                        && assemblyNameCandidate == assemblyName)
                    {
                        parentKey.DeleteSubKeyTree(subKeyName);
                    }
                }
            }
        }

        private void RemoveMarksAndComponents(string assemblyName)
        {
            using (var marksKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ClickOnceRegistry.MarksRegistryPath, true))
            using (var componentsKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ClickOnceRegistry.ComponentsRegistryPath, true))
            {
                // Both the Marks key and the Components key are required. If either one is
                // missing, no mark is removed.
                if (marksKey == null || componentsKey == null)
                    return;

                //Find root marks
                foreach (var rootMark in FindRootMarks(assemblyName))
                {
                    //Find marks depended on root mark
                    foreach (var dependedMark in FindDependedMarks(rootMark))
                    {
                        //Are there any other marks depended on depended mark?
                        dependedMark.Implications.Remove(rootMark.Key);

                        if (dependedMark.Implications.Count > 0)
                        {
                            using (var key = marksKey.OpenSubKey(dependedMark.Key, true))
                            {
                                if (key == null)
                                    continue;

                                // The value name is rebuilt as prefix plus root key, the same form
                                // ClickOnceRegistry parsed it from.
                                key.DeleteValue(ClickOnceRegistry.ImplicationHeader + rootMark.Key);

                                continue;
                            }
                        }

                        marksKey.DeleteSubKeyTree(dependedMark.Key);
                        componentsKey.DeleteSubKeyTree(dependedMark.Key);
                    }

                    // The root mark is deleted after its dependants have been handled.
                    marksKey.DeleteSubKeyTree(rootMark.Key);
                    componentsKey.DeleteSubKeyTree(rootMark.Key);
                }
            }
        }

        /// <summary>
        /// A root mark implies no other mark and has an appid that parses to exactly this assembly
        /// name. ToArray fixes the set before the loop starts deleting.
        /// </summary>
        private IEnumerable<Mark> FindRootMarks(string assemblyName)
        {
            return _registry.Marks.Values.Where(m => m.Implications.Count == 0 && m.AppId != null && ClickOnceAssemblyName.TryParseAssemblyName(m.AppId, out var candidate) && candidate == assemblyName).ToArray();
        }

        private IEnumerable<Mark> FindDependedMarks(Mark rootMark)
        {
            // ToArray collects the dependants before the loop edits their Implications. The list
            // therefore reflects the state before this root was removed.
            return _registry.Marks.Values.Where(m => m.Implications.Contains(rootMark.Key)).ToArray();
        }
    }
}
