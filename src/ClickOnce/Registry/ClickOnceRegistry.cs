/*
 * Holds the per-user registry paths of the side-by-side deployment store and loads a snapshot of
 * its marks. The constructor reads every subkey under Marks once into a dictionary keyed by subkey
 * name. Callers therefore see the registry as it was at construction, plus any in-memory edits
 * they make. Each mark records its appid and identity strings, whether a subkey with the same name
 * exists under Components, and the keys it implies, taken from value names that carry the
 * implication prefix.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using zaldeRia.Setup.Registry;
using System.Linq;

namespace zaldeRia.Setup.ClickOnce.Registry
{
    class ClickOnceRegistry
    {
        public const string ComponentsRegistryPath = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0\Components";
        public const string MarksRegistryPath = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0\Marks";
        public const string PackageMetadataRegistryPath = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0\PackageMetadata";
        public const string ApplicationsRegistryPath = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0\StateManager\Applications";
        public const string FamiliesRegistryPath = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0\StateManager\Families";
        public const string VisibilityRegistryPath = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0\Visibility";

        /// <summary>
        /// Prefix of a mark's value names; the rest of the name is the implied mark's key. Example:
        /// "implication!abc" yields the implication "abc".
        /// </summary>
        public const string ImplicationHeader = @"implication!";

        internal ClickOnceRegistry()
        {
            // Subkey names are unique under one key, so ToDictionary sees no duplicate keys.
            // ToDictionary also drains the iterator fully, which closes the registry keys it
            // opened.
            Marks = ReadMarks().ToDictionary(mark => mark.Key);
        }

        internal Dictionary<string, Mark> Marks { get; }

        private static IEnumerable<Mark> ReadMarks()
        {
            using (var marksKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(MarksRegistryPath))
            {
                // A missing Marks key gives an empty dictionary.
                if (marksKey == null)
                    yield break;

                using (var componentsKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ComponentsRegistryPath))
                {
                    // A missing Components key gives an empty set, so every mark gets
                    // ComponentExists false.
                    var installedComponentNames = new HashSet<string>(componentsKey?.GetSubKeyNames() ?? new string[0]);
                    foreach (var markKeyName in marksKey.GetSubKeyNames())
                    {
                        using (var markSubkey = marksKey.OpenSubKey(markKeyName))
                        {
                            if (markSubkey != null)
                            {
                                // When TryGetAsciiString fails, the value is stored as null.
                                if (!markSubkey.TryGetAsciiString("appid", out var appId)) 
                                    appId = null;
                                if (!markSubkey.TryGetAsciiString("identity", out var identity)) 
                                    identity = null;

                                var mark = new Mark(markKeyName, appId, identity, installedComponentNames.Contains(markKeyName));
                                
                                // Value names that do not start with the prefix are ignored.
                                var implicationValueNames = markSubkey.GetValueNames().Where(n => n.StartsWith(ImplicationHeader));
                                
                                foreach (var implicationValueName in implicationValueNames)
                                {
                                    mark.Implications.Add(implicationValueName.Substring(ImplicationHeader.Length));
                                }

                                yield return mark;
                            }
                        }
                    }
                }
            }
        }
    }
}
