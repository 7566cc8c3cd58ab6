/*
 * Reads the config section's required CommonSettings element and its two required values, Port as
 * an int and RootServiceHost as a string, through ConfigurationElement's name indexer. A missing
 * required property makes the configuration system throw when the section loads.
 */
using System.Configuration;

namespace ODataServer.HttpLevel.Configuration
{
    /// <summary>
    /// The "odata" section of the service's config file.
    /// </summary>
    public class RWADODataSettingsSection : ConfigurationSection
    {
        [ConfigurationProperty("CommonSettings", IsRequired = true)]
        public CommonSettingsElement CommonSettings
        {
            get { return (CommonSettingsElement)this["CommonSettings"]; }
        }
    }

    public class CommonSettingsElement : ConfigurationElement
    {
        [ConfigurationProperty("Port", IsRequired = true)]
        public int Port
        {
            get { return (int)this["Port"]; }
        }

        [ConfigurationProperty("RootServiceHost", IsRequired = true)]
        public string RootServiceHost
        {
            get { return (string)this["RootServiceHost"]; }
        }
    }
}
