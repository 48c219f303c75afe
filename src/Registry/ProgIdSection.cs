/*
 * Mirrors one ProgId key under the current user's Software\Classes: the default values of its
 * shell\open\command and DefaultIcon subkeys. The constructor reads the key through Reload, and
 * the setters change only memory until Write creates the key and the subkeys for non-null values.
 * Unlike the extension section, reads and writes here are not retried.
 */
using Microsoft.Win32;

namespace zaldeRia.Setup.Registry
{
    public class ProgIdSection : IProgIdSection
    {
        private const string ClassesRegistryPath = @"Software\Classes";
        private const string OpenCommandSubKey = @"shell\open\command";
        private const string DefaultIconSubKey = @"DefaultIcon";

        private readonly string _sectionSubKey;

        public ProgIdSection(string progId)
        {
            // Example: ProgId "App.Doc" maps to Software\Classes\App.Doc.
            _sectionSubKey = ClassesRegistryPath + "\\" + progId;
            ProgId = progId;

            Reload();
        }

        public string ProgId { get; }

        public string OpenCommand { get; set; }

        public string DefaultIcon { get; set; }

        public bool Exists { get; private set; }

        public void Write()
        {
            try
            {
                using (var registryKey = global::Microsoft.Win32.Registry.CurrentUser.CreateWritableSubKey(_sectionSubKey))
                {
                    // A null value skips its subkey, leaving whatever is already stored there.
                    if (OpenCommand != null)
                    {
                        using (var shellOpenCommandKey = registryKey.CreateWritableSubKey(OpenCommandSubKey))
                        {
                            shellOpenCommandKey.SetString(string.Empty, OpenCommand);
                        }
                    }

                    if (DefaultIcon != null)
                    {
                        using (var defaultIconKey = registryKey.CreateWritableSubKey(DefaultIconSubKey))
                        {
                            defaultIconKey.SetString(string.Empty, DefaultIcon);
                        }
                    }

                    Exists = true;
                }
            }
            catch
            {
                // Any failure deletes the whole ProgId key tree, including values that were
                // present before this call, and then rethrows the original exception.
                Remove();

                throw;
            }
        }

        public void Remove()
        {
            global::Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTreeSafely(_sectionSubKey);
            Exists = false;
        }

        public void Reload()
        {
            // OpenSubKey returns null for a missing key, which ReloadInternal treats as not
            // existing.
            using (var registryKey = global::Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_sectionSubKey))
            {
                ReloadInternal(registryKey);
            }
        }

        private void ReloadInternal(RegistryKey registryKey)
        {
            // Both values are cleared first, so values absent from the registry read back as null
            // instead of keeping earlier ones.
            OpenCommand = null;
            DefaultIcon = null;

            if (registryKey == null)
            {
                Exists = false;

                return;
            }

            // The key counts as existing even when neither subkey is present.
            Exists = true;

            using (var shellOpenCommandKey = registryKey.OpenSubKey(OpenCommandSubKey))
            {
#pragma warning disable OPS0004
                if (shellOpenCommandKey != null && shellOpenCommandKey.TryGetString(string.Empty, out var openCommand))
                {
                    OpenCommand = openCommand;
                }
#pragma warning restore OPS0004
            }

            using (var defaultIconKey = registryKey.OpenSubKey(DefaultIconSubKey))
            {
#pragma warning disable OPS0004
                if (defaultIconKey != null && defaultIconKey.TryGetString(string.Empty, out var defaultIcon))
                {
                    DefaultIcon = defaultIcon;
                }
#pragma warning restore OPS0004
            }
        }
    }
}
