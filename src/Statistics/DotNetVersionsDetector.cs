/*
 * Reports the installed .NET Framework version by reading the NDP registry key under HKLM. It
 * tries the v4\Full Release value for 4.5 and later, then the v4\Full Install flag, then the
 * v4\Client Install flag. Failing those, it lists the remaining version subkeys with their service
 * pack. The first hit wins, and a missing NDP key or any exception yields the shared "unknown"
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace zaldeRia.Setup.Statistics
{
    public class DotNetVersionsDetector : IDotNetVersionsDetector
    {
        public DotNetVersion GetLatestVersion()
        {
            // Collects older versions in registry enumeration order; only the last one is
            // reported.
            var versions = new List<DotNetVersion>();

            try
            {
                // Opens the registry key for the .NET Framework entry
                using (var ndpKey =
                       global::Microsoft.Win32.Registry.LocalMachine
                           .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
                {
                    if (ndpKey == null)
                    {
                        // Without the NDP key there is no Framework information to read.
                        return _unknownVersion;
                    }

                    using (var v45PlusOrNoVersionKey = ndpKey.OpenSubKey("v4\\Full\\"))
                    {
                        if (v45PlusOrNoVersionKey != null)
                        {
                            // Checked first because a Release value in the table range marks 4.5
                            // or later.
                            var v45Plus = TryGet45PlusVersion(v45PlusOrNoVersionKey);
                            if (v45Plus != null) return v45Plus;

                            // Reached when Release is missing or below every threshold; then an
                            // Install value of 1 means 4.0 Full.
                            var v40Full = TryGet4FullProfile(v45PlusOrNoVersionKey);
                            if (v40Full != null) return v40Full;
                        }
                    }

                    using (var v4ClientKey = ndpKey.OpenSubKey("v4\\Client\\"))
                    {
                        if (v4ClientKey != null)
                        {
                            var v40Client = TryGet4ClientProfile(v4ClientKey);
                            if (v40Client != null) return v40Client;
                        }
                    }


                    // Skips CDF and the v4 keys handled above; for example subkey v3.5 with SP 1
                    // becomes "v3.5_sp1".
                    foreach (var versionKeyName in ndpKey.GetSubKeyNames()
                        .Except(new[] { "CDF", "v4", "v4.0" }))
                    {
                        using var versionKey = ndpKey.OpenSubKey(versionKeyName);

                        // A missing SP value defaults to 0. If the subkey can't be opened,
                        // versionKey is null and Convert.ToInt32(null) also gives 0.
                        var sp = Convert.ToInt32(versionKey?.GetValue("SP", 0));

                        var dotNetVersion = new DotNetVersion($"{versionKeyName}_sp{sp}", is48OrHigher: false);
                        versions.Add(dotNetVersion);
                    }
                }

                // If no subkeys remain, Last throws InvalidOperationException, which the catch
                // below turns into the unknown result.
                return versions.Last();
            }
            catch (Exception)
            {
                // Any failure while reading the registry is reported as unknown rather than passed
                // on.
                return _unknownVersion;
            }
        }

        /// <summary>
        /// One shared instance is returned on every fallback path.
        /// </summary>
        private static readonly DotNetVersion _unknownVersion = new DotNetVersion("unknown");
        /// <summary>
        /// Lowest Release value mapped to 4.8, also used as the bound for is48OrHigher.
        /// </summary>
        private const int Net48ReleaseKey = 528040;

        private static DotNetVersion TryGet45PlusVersion(RegistryKey ndpKey)
        {
            // A missing Release value converts to 0, which matches no threshold and leads to the
            // null result.
            var releaseKey = Convert.ToInt32(ndpKey.GetValue("Release"));

            //                          MINIMUM "Release" DWORD VALUE
            // .NET Framework version   Windows 10 November 2019 Update (1909)  All other OS versions
            // ----------------------------------------------------------  --------------------------------------------------------------------------  ----------------
            // .NET Framework 4.8.1     533320+
            // .NET Framework 4.8       528040+                             528049+
            // .NET Framework 4.7.2     461808+
            // .NET Framework 4.7.1     461308+
            // .NET Framework 4.7       460798+
            // .NET Framework 4.6.2     394802+
            // .NET Framework 4.6.1     394254+
            // .NET Framework 4.6       393295+
            // .NET Framework 4.5.2     379893+
            // .NET Framework 4.5.1     378675+ 

            string productVersion;
            // Thresholds are tested from highest down, so the first match is the newest version.
            // For example, Release 461814 fails 533320 and 528040 but passes 461808, giving 4.7.2.
            if (releaseKey >= 533320)
            {
                productVersion = "4.8.1 or later";
            }
            else if (releaseKey >= Net48ReleaseKey)
            {
                productVersion = "4.8";
            }
            else if (releaseKey >= 461808)
            {
                productVersion = "4.7.2";
            }
            else if (releaseKey >= 461308)
            {
                productVersion = "4.7.1";
            }
            else if (releaseKey >= 460798)
            {
                productVersion = "4.7";
            }
            else if (releaseKey >= 394802)
            {
                productVersion = "4.6.2";
            }
            else if (releaseKey >= 394254)
            {
                productVersion = "4.6.1";
            }
            else if (releaseKey >= 393295)
            {
                productVersion = "4.6";
            }
            else if (releaseKey >= 379893)
            {
                productVersion = "4.5.2";
            }
            else if (releaseKey >= 378675)
            {
                productVersion = "4.5.1";
            }
            else if (releaseKey >= 378389)
            {
                // Values below 378389 match no version, so null is returned and the caller falls
                // back to the Install flag.
                productVersion = "4.5";
            }
            else
            {
                productVersion = null;
            }

            if (productVersion != null)
            {
                // Because is48OrHigher uses the same 528040 bound, both 4.8 and 4.8.1 get true.
                return new DotNetVersion(productVersion, releaseKey: releaseKey,
                    is48OrHigher: releaseKey >= Net48ReleaseKey);
            }

            return null;
        }

        private static DotNetVersion TryGet4FullProfile(RegistryKey ndpKey)
        {
            // Install must be exactly 1; a missing value converts to 0 and gives null.
            if (Convert.ToInt32(ndpKey.GetValue("Install")) != 1)
            {
                return null;
            }

            return new DotNetVersion("4.0 Full Profile");
        }

        private static DotNetVersion TryGet4ClientProfile(RegistryKey ndpKey)
        {
            // Same rule as the Full profile check, applied to the v4\Client key.
            if (Convert.ToInt32(ndpKey.GetValue("Install")) != 1)
            {
                return null;
            }

            return new DotNetVersion("4.0 Client Profile");
        }
    }
}
