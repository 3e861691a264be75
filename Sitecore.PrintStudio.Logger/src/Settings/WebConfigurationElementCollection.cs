/*
 * Holds the LogFile key/value entries and lets LoggerSettings look them up by key. The indexer
 * returns null when no entry has that key.
 */
using System.Configuration;

namespace Sitecore.PrintStudio.Logger.Settings
{
    public class WebConfigurationElementCollection : ConfigurationElementCollection
    {
        public WebConfigurationElement this[string name]
        {
            get
            {
                return (WebConfigurationElement)BaseGet(name);
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new WebConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // The key attribute is the value that the string indexer above matches.
            return ((WebConfigurationElement)element).Key;
        }
    }
}
