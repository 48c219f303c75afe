/*
 * Mirrors one file extension's key under the current user's Software\Classes: its default ProgId
 * and the value names under OpenWithProgIds. The constructor loads the key through Reload.
 * AddOpenWith and RemoveOpenWith only queue names, and Write applies the queues to the registry
 * and then folds them into the loaded set that ContainsOpenWith reads. Registry access in Write
 * and Reload is retried on SystemException, up to five tries 100 ms apart. ProgIds read from the
 * key are turned into sections through the provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace zaldeRia.Setup.Registry
{
    public class FileAssociationSection : IFileAssociationSection
    {
        /// <summary>
        /// Tries per Write or Reload: the filter's ++attempt lets failures one to four be caught
        /// and retried, while the fifth failure propagates to the caller.
        /// </summary>
        private const int MaxAttempts = 5;
        /// <summary>
        /// Milliseconds slept between tries.
        /// </summary>
        private const int AttemptTimeout = 100;

        private const string ClassesRegistryPath = @"Software\Classes";
        private const string OpenWithProgIdsSubKey = @"OpenWithProgIds";

        /// <summary>
        /// All three sets ignore case, so ProgIds that differ only in case count as one name.
        /// </summary>
        private readonly HashSet<string> _openWithSet;
        private readonly HashSet<string> _openWithToAddSet;
        private readonly HashSet<string> _openWithToDeleteSet;
        private readonly IFileAssociationProvider _provider;

        private readonly string _sectionSubKey;

        public FileAssociationSection(string extension, IFileAssociationProvider provider)
        {
            _provider = provider;
            // Example: extension ".abc" gives Software\Classes\.abc, which is opened under
            // Registry.CurrentUser.
            _sectionSubKey = ClassesRegistryPath + "\\" + extension;

            _openWithSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _openWithToAddSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _openWithToDeleteSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            Reload();
        }

        public IProgIdSection DefaultProgId { get; set; }

        public bool ContainsOpenWith(IProgIdSection progIdSection)
        {
            // Reflects only loaded or written names, so a name that is queued but not yet written
            // is not seen until Write.
            return _openWithSet.Contains(progIdSection.ProgId);
        }

        public void AddOpenWith(IProgIdSection progIdSection)
        {
            _openWithToAddSet.Add(progIdSection.ProgId);
        }

        public void RemoveOpenWith(IProgIdSection progIdSection)
        {
            _openWithToDeleteSet.Add(progIdSection.ProgId);
        }

        public bool Exists { get; private set; }

        public void Write()
        {
            int attempt = 0;

            while (true)
            {
                try
                {
                    using (var registryKey = global::Microsoft.Win32.Registry.CurrentUser.CreateWritableSubKey(_sectionSubKey))
                    {
                        WriteInternal(registryKey);

                        // Exists is set only after WriteInternal returns without throwing.
                        Exists = true;

                        break;
                    }
                }
                catch (SystemException) when (++attempt < MaxAttempts)
                {
                }

                // Reached only after a caught failure, because success breaks out of the loop
                // before the sleep.
                Thread.Sleep(AttemptTimeout);
            }
        }

        /// <summary>
        /// Deletes the whole extension key and drops both the loaded state and the queued state.
        /// </summary>
        public void Remove()
        {
            global::Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTreeSafely(_sectionSubKey);
            ResetInternal();
            Exists = false;
        }

        public void Reload()
        {
            // Any changes queued but not yet written are discarded before reading.
            ResetInternal();
            int attempt = 0;

            while (true)
            {
                try
                {
                    using (var registryKey = global::Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_sectionSubKey))
                    {
                        Exists = ReadInternal(registryKey);

                        break;
                    }
                }
                catch (SystemException) when (++attempt < MaxAttempts)
                {
                }

                Thread.Sleep(AttemptTimeout);
            }
        }

        private void ResetInternal()
        {
            DefaultProgId = null;

            _openWithSet.Clear();

            _openWithToAddSet.Clear();
            _openWithToDeleteSet.Clear();
        }

        private void WriteInternal(RegistryKey registryKey)
        {
            // A null DefaultProgId leaves any default value already in the key unchanged.
            if (DefaultProgId != null)
            {
                registryKey.SetString(string.Empty, DefaultProgId.ProgId);
            }

            using (var openWithProgIdsKey = registryKey.CreateWritableSubKey(OpenWithProgIdsSubKey))
            {
                foreach (string toAdd in _openWithToAddSet)
                {
                    openWithProgIdsKey.SetString(toAdd, string.Empty);
                }

                // Deletes run after adds, so a name queued for both ends up absent. DeleteValue
                // with false does not throw when the value is missing.
                foreach (string toDelete in _openWithToDeleteSet)
                {
                    openWithProgIdsKey.DeleteValue(toDelete, false);
                }
            }

            // Memory follows the same order as the registry: a name in both queues is first added
            // and then removed.
            _openWithSet.UnionWith(_openWithToAddSet);
            _openWithSet.ExceptWith(_openWithToDeleteSet);

            // After the queues are cleared, a later Write applies only changes queued after this
            // one.
            _openWithToAddSet.Clear();
            _openWithToDeleteSet.Clear();
        }

        private bool ReadInternal(RegistryKey registryKey)
        {
            // A missing key yields Exists false, with every field left empty by the earlier reset.
            if (registryKey == null)
            {
                return false;
            }

            if (registryKey.TryGetString(string.Empty, out var defaultProgIdValue))
            {
                // The provider builds a ProgIdSection, which reads that ProgId's own key in its
                // constructor.
                DefaultProgId = _provider.ResolveProgId(defaultProgIdValue);
            }

            using (var openWithProgIdsKey = registryKey.OpenSubKey(OpenWithProgIdsSubKey))
            {
                // A missing OpenWithProgIds subkey counts as having no names, and the extension
                // key still counts as existing.
                foreach (string openWithProgId in openWithProgIdsKey?.GetValueNames() ?? Enumerable.Empty<string>())
                {
                    _openWithSet.Add(openWithProgId);
                }

                return true;
            }
        }
    }
}
