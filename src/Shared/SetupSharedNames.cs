/*
 * Supplies names that setup code shares: a fixed app-settings key and a mutex name built per
 * application and broker hash.
 */
namespace zaldeRia.Setup.Shared
{
    public static class SetupSharedNames
    {
        public const string IsNetworkDeployedAppSettingsKeyName = "4867b9ff72c24693bfc1b6d3fd74caf3";

        public static string GetSetupMutexName(string immutableSimplifiedApplicationName,
            string immutableSimplifiedBrokerNameHash)
        {
            // The Local\ prefix scopes the mutex to the current session; for example app "A" and
            // hash "h" give Local\A_Setup_h.
            return $@"Local\{immutableSimplifiedApplicationName}_Setup_{immutableSimplifiedBrokerNameHash}";
        }
    }
}
