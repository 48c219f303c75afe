using zaldeRia.Setup.Registry;

namespace zaldeRia.Setup.ClickOnce
{
    /// <summary>
    /// Reads the assembly name from a ClickOnce identity such as
    /// "http://host/App.application#App.application, Culture=neutral, ...": the part after the
    /// optional "codebase#" and before the first ','.
    /// </summary>
    public static class ClickOnceAssemblyName
    {
        public static bool TryParseAssemblyName(string identity, out string assemblyName)
        {
            assemblyName = null;
            if (string.IsNullOrWhiteSpace(identity))
            {
                return false;
            }

            var name = identity.Substring(identity.IndexOf('#') + 1);
            var commaIndex = name.IndexOf(',');
            if (commaIndex >= 0)
            {
                name = name.Substring(0, commaIndex);
            }

            name = name.Trim();
            if (name.Length == 0)
            {
                return false;
            }

            assemblyName = name;
            return true;
        }

        public static bool TryGetAssemblyName(IUninstallSection uninstallSection, out string assemblyName)
        {
            return TryParseAssemblyName(uninstallSection.ShortcutAppId, out assemblyName);
        }
    }
}
