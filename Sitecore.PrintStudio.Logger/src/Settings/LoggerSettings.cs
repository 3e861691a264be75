/*
 * Reads the logger's configuration from the "Sitecore.PrintStudio.LoggerSettings" section, whose
 * LogFile collection holds key/value entries looked up by key. The section is loaded once into a
 * static field, and Settings is null if it is missing or of another type. The size limit and
 * counter flags fall back to defaults when an entry is absent or cannot be parsed.
 */
using System.Configuration;

namespace Sitecore.PrintStudio.Logger.Settings
{
    public class LoggerSettings : ConfigurationSection
    {
        private static LoggerSettings settings = ConfigurationManager.GetSection("Sitecore.PrintStudio.LoggerSettings") as LoggerSettings;

        public static LoggerSettings Settings
        {
            get
            {
                return settings;
            }
        }

        [ConfigurationProperty("LogFile")]
        public WebConfigurationElementCollection LogFileSettings
        {
            get { return (WebConfigurationElementCollection)this["LogFile"]; }
        }

        public string LogFolder
        {
            // Unlike the entries below, this key must be present, because the looked-up element's
            // Value is read without a null check.
            get { return LogFileSettings["LogFolder"].Value; }
        }

        public string LogFileName
        {
            // Also required; FileLogger then cuts the returned name at its first dot.
            get { return LogFileSettings["LogFileName"].Value; }
        }

        public int LogMaxSizeInBytes
        {
            get
            {
                int result = 200000;
                // TryParse writes 0 when it fails, so the default is assigned again. For example,
                // "abc" yields 200000, and a missing entry keeps the initial 200000.
                if ((LogFileSettings["LogMaxSizeInBytes"] !=null) && !int.TryParse(LogFileSettings["LogMaxSizeInBytes"].Value, out result))
                {
                    result = 200000;
                }
                return result;
            }
        }

        public bool CountersResetOnStartup
        {
            get {
                bool result = false;
                if (LogFileSettings["CountersResetOnStartup"] != null)
                {
                    // A value that will not parse leaves result false, because TryParse writes
                    // false when it fails.
                    bool.TryParse(LogFileSettings["CountersResetOnStartup"].Value, out result); 
                }
                return result;
            }
        }

        public bool CountersEnabled
        {
            get {
                bool result = false;
                if (LogFileSettings["CountersEnabled"] != null)
                {
                    // Counters are off unless this entry exists and parses as true, and
                    // PerformanceCounter checks it before creating anything.
                    bool.TryParse(LogFileSettings["CountersEnabled"].Value, out result);
                }
                return result;
            }
        }
    }
}
