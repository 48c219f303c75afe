/*
 * Extension methods that read and write typed values on a RegistryKey and log each write and each
 * subkey creation or removal. Writers map CLR types onto registry kinds: strings, versions and
 * dates become String values, bools and ints become DWord values, and string arrays become
 * MultiString. Readers go through the private generic TryGetValue, which gives back a fallback and
 * false when the value is missing, has another registry kind or cannot be read or converted, so
 * callers test the bool instead of catching exceptions.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.Extensions;

namespace zaldeRia.Setup.Registry
{
    public static class RegistryKeyExtensions
    {
        private static readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger("RegistryKeyExtensions");

        /// <summary>
        /// Shared by SetDate and TryGetDate so that a written date parses back; the time of day is
        /// dropped, so a date read back is at midnight.
        /// </summary>
        private const string DateFormat = "yyyyMMdd";

        public static RegistryKey CreateWritableSubKey(this RegistryKey registryKey, string subKey)
        {
            _logger.Info($"Trying to create registry section {subKey} in {registryKey.Name}");
            // CreateSubKey opens the key if it already exists; a null result becomes an exception,
            // so callers never receive null.
            RegistryKey result = registryKey.CreateSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (result == null)
            {
                throw new InvalidOperationException($@"Unable to create subKey ""{subKey}""");
            }
            _logger.Info($"Registry section {subKey} successfully created");
            return result;
        }

        public static void DeleteSubKeyTreeSafely(this RegistryKey registryKey, string subKey)
        {
            _logger.Info($"Removing registry section {subKey}");
            try
            {
                // Passing false makes deleting an absent subkey a no-op rather than an error.
                registryKey.DeleteSubKeyTree(subKey, false);
                _logger.Info($"Registry section {subKey} successfully removed");
            }
            catch (IOException e)
            {
                // All failures are logged and swallowed, IOException as a warning and anything
                // else as an error, so the caller cannot tell from the call whether the key is
                // gone.
                _logger.Warn(e, $"Registry section {subKey} remove failed");
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Registry section {subKey} remove failed");
            }
        }

        public static void SetString(this RegistryKey registryKey, string name, string value) =>
            SetStringValue(registryKey, name, value);

        private static void SetStringValue(RegistryKey registryKey, string name, string value)
        {
            _logger.Info($"Trying to set value to registry key {registryKey.Name} name={name} value={value}");
            registryKey.SetValue(name, value, RegistryValueKind.String);
            _logger.Info($"Successfully set value to registry key {registryKey.Name} name={name} value={value}");
        }

        public static void SetMultiString(this RegistryKey registryKey, string name, string[] values)
        {
            // String.Join throws when values is null, so nothing is written in that case.
            _logger.Info(
                $"Trying to set MultiString value to registry key {registryKey.Name} name={name} values={String.Join(";", values)}");
            registryKey.SetValue(name, values, RegistryValueKind.MultiString);
            _logger.Info(
                $"Successfully set MultiString value to registry key {registryKey.Name} name={name} values={String.Join(";", values)}");
        }

        public static void SetVersion(this RegistryKey registryKey, string name, Version value) =>
            SetStringValue(registryKey, name, value.FourComponentString());

        public static void SetDate(this RegistryKey registryKey, string name, DateTime value) =>
            SetStringValue(registryKey, name, value.ToString(DateFormat));

        public static void SetBool(this RegistryKey registryKey, string name, bool value) => 
            SetDWordValue(registryKey, name, value ? 1 : 0);

        private static void SetDWordValue(RegistryKey registryKey, string name, int value)
        {
            _logger.Info($"Trying to set value to registry key {registryKey.Name} {nameof(name)}={name} {nameof(value)}={value}");
            registryKey.SetValue(name, value, RegistryValueKind.DWord);
            _logger.Info($"Successfully set value to registry key {registryKey.Name} {nameof(name)}={name} {nameof(value)}={value}");
        }

        public static void SetInt(this RegistryKey registryKey, string name, int value) =>
            SetDWordValue(registryKey, name, value);

        public static bool TryGetString(this RegistryKey registryKey, string name, out string value) =>
            TryGetValue(registryKey, name, RegistryValueKind.String, string.Empty, out value);

        public static bool TryGetMultiString(this RegistryKey registryKey, string name, out string[] values) =>
            TryGetValue(registryKey, name, RegistryValueKind.MultiString, new string[] { }, out values);

        public static bool TryGetAsciiString(this RegistryKey registryKey, string name, out string value)
        {
            // Only a Binary value qualifies; its bytes are decoded as ASCII, where bytes above
            // 0x7F turn into '?'.
            if (registryKey.TryGetValue(name, RegistryValueKind.Binary, new Byte[] { }, out byte[] asciiBytes))
            {
                value = Encoding.ASCII.GetString(asciiBytes);
                return true;
            }
            value = string.Empty;
            return false;
        }

        public static bool TryGetVersion(this RegistryKey registryKey, string name, out Version value)
        {
            // Preset because the && skips TryParse when the string read fails; a present but
            // unparsable string also yields false.
            value = null;
            return registryKey.TryGetValue(name, RegistryValueKind.String, string.Empty, out string asString) &&
                   Version.TryParse(asString, out value);
        }

        public static bool TryGetDate(this RegistryKey registryKey, string name, out DateTime value)
        {
            value = default(DateTime);
            return registryKey.TryGetValue(name, RegistryValueKind.String, string.Empty, out string asString) &&
                   DateTime.TryParseExact(asString, DateFormat, CultureInfo.InvariantCulture.DateTimeFormat,
                       DateTimeStyles.None, out value);
        }

        public static bool TryGetBool(this RegistryKey registryKey, string name, out bool value) => 
            TryGetValue(registryKey, name, RegistryValueKind.DWord, false, out value);

        public static bool TryGetInt(this RegistryKey registryKey, string name, out int value) =>
            TryGetValue(registryKey, name, RegistryValueKind.DWord, 0, out value);

        private static bool TryGetValue<T>(this RegistryKey registryKey, string name, RegistryValueKind expectedValueKind, T fallbackValue,
            out T actualValue)
        {
            try
            {
                // A missing name gives null and falls straight through to the fallback.
                object actualValueAsObject = registryKey.GetValue(name, null);
                if (actualValueAsObject != null)
                {
                    // The stored kind must equal the expected one exactly; for example an
                    // ExpandString value is rejected by TryGetString even though it holds text.
                    RegistryValueKind actualValueKind = registryKey.GetValueKind(name);
                    if (expectedValueKind == actualValueKind)
                    {
                        // Direct matches (string, string[], byte[], int) are returned as is;
                        // otherwise the value is converted, which is the path TryGetBool takes.
                        if (actualValueAsObject is T typedValue)
                        {
                            actualValue = typedValue;
                            return true;
                        }
                        actualValue = (T)Convert.ChangeType(actualValueAsObject, typeof(T));
                        return true;
                    }
                }
            }
            catch
            {
                // ignored
            }
            // Reached for missing values, kind mismatches and any exception from reading, kind
            // lookup or conversion.
            actualValue = fallbackValue;
            return false;
        }
    }
}
