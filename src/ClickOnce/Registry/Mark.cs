/*
 * In-memory record of one deployment-store mark: its subkey name, its appid and identity strings
 * (null when absent), whether a matching Components subkey existed, and a mutable set of implied
 * mark keys that uninstall steps edit.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace zaldeRia.Setup.ClickOnce.Registry
{
    [DebuggerDisplay("{Key} [{Implications.Count}]")]
    class Mark
    {
        public Mark(string key, string appId, string identity, bool componentExists)
        {
            Key = key;
            AppId = appId;
            Identity = identity;
            ComponentExists = componentExists;
            Implications = new HashSet<string>();
        }

        public string Key { get; }

        public string AppId { get; }
        public string Identity { get; }
        public bool ComponentExists { get; }

        public HashSet<string> Implications { get; }
    }
}
