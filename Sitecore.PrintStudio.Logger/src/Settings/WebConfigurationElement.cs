/*
 * Describes one key/value entry of the logger settings collection. The key attribute is its
 * identity within the collection, and both attributes are required, with empty-string defaults.
 */
using System.Configuration;

namespace Sitecore.PrintStudio.Logger.Settings
{
    public class WebConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("key", DefaultValue = "", IsKey = true, IsRequired = true)]
        public string Key
        {
            get { return (string)this["key"]; }
            set { this["key"] = value; }
        }

        [ConfigurationProperty("value", DefaultValue = "", IsKey = false, IsRequired = true)]
        public string Value
        {
            get { return (string)this["value"]; }
            set { this["value"] = value; }
        }
    }
}
