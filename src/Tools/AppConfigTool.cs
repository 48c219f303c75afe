/*
 * Sets the network-deployed flag in an application's .config XML. It loads the file, finds or adds
 * appSettings and the add element with the key, writes the value and saves over the same file. Any
 * failure is logged and reported as false.
 */
using System;
using System.Linq;
using System.Xml;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.Shared;

namespace zaldeRia.Setup.Tools
{
    public class AppConfigTool
    {
        private readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger("AppConfigTool");
        private readonly string _configPath;

        public AppConfigTool(string configPath)
        {
            _configPath = configPath;
        }

        public bool TrySetIsNetworkDeployed(bool value)
        {
            try
            {
                var document = new XmlDocument();
                document.Load(_configPath);

                var configuration = document.DocumentElement ?? throw new InvalidOperationException("No configuration element");
                // The indexer returns the first child element with that name; a new appSettings
                // element is appended at the end of the root.
                var appSettings = configuration["appSettings"] ?? (XmlElement)configuration.AppendChild(document.CreateElement("appSettings"));
                // Only the first matching add element is updated; any later duplicates keep their
                // values.
                var setting = appSettings.ChildNodes.OfType<XmlElement>()
                    .FirstOrDefault(e => e.Name == "add" && e.GetAttribute("key") == SetupSharedNames.IsNetworkDeployedAppSettingsKeyName);

                if (setting == null)
                {
                    setting = (XmlElement)appSettings.AppendChild(document.CreateElement("add"));
                    setting.SetAttribute("key", SetupSharedNames.IsNetworkDeployedAppSettingsKeyName);
                }

                // XmlConvert writes lowercase "true" or "false".
                setting.SetAttribute("value", XmlConvert.ToString(value));
                document.Save(_configPath);
                return true;
            }
            catch (Exception exception)
            {
                _logger.Warn(exception, $"Unable to set the network-deployed key in \"{_configPath}\"");
                return false;
            }
        }
    }
}
