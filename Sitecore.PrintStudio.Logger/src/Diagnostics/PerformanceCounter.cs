/*
 * Wraps a Windows performance counter so callers can read, write, increment and reset it without
 * checking whether it exists. The constructor creates the writable system counter only when
 * counters are enabled in settings, the category and counter are registered on the machine, and
 * the current process name can be read for the instance name. Otherwise the counter stays null,
 * each getter and counting method returns 0, and each setter or reset does nothing. Creation is
 * serialized by one lock shared by all instances. Failures are logged through the shared file
 * logger rather than thrown.
 */
using Sitecore.PrintStudio.Logger.Settings;
using System;
using System.Diagnostics;

namespace Sitecore.PrintStudio.Logger.Diagnostics
{
    public class PerformanceCounter
    {
        private readonly string category;
        private readonly string name;
        /// <summary>
        /// Stays null unless initialization succeeded, and every public member checks it before
        /// use.
        /// </summary>
        private System.Diagnostics.PerformanceCounter counter;
        /// <summary>
        /// The lock is static, so counter creation is serialized across every instance in the
        /// process, not only within one.
        /// </summary>
        private static readonly object InitializationLock;

        static PerformanceCounter()
        {
            InitializationLock = new object();
        }

        public PerformanceCounter(string counterName, string category)
        {
            name = counterName;
            this.category = category;

            // LoggerSettings.Settings is used without a null check, so the configuration section
            // must exist when any counter is constructed.
            if (LoggerSettings.Settings.CountersEnabled)
            {
                InitializeCounter(LoggerSettings.Settings.CountersResetOnStartup);
            }
        }

        public long Value
        {
            get
            {
                if (counter != null)
                {
                    return counter.RawValue;
                }
                return 0;
            }
            set
            {
                if (counter != null)
                {
                    counter.RawValue = value;
                }
            }
        }

        public long Decrement()
        {
            if (counter != null)
            {
                // The system counter's Decrement returns the new value; without a counter the
                // result is 0.
                return counter.Decrement();
            }
            return 0;
        }

        public long Increment()
        {
            if (counter != null)
            {
                return counter.Increment();
            }
            return 0;
        }

        public long IncrementBy(int amount)
        {
            if (counter != null)
            {
                return counter.IncrementBy(amount);
            }
            return 0;
        }

        public void Reset()
        {
            if (counter != null)
            {
                // Writes the raw value directly. This is the same step InitializeCounter uses when
                // a reset on startup is configured.
                counter.RawValue = 0;
            }
        }

        #region Private methods

        private bool CanBeCreated()
        {
            // The category is checked first, so a missing category is reported on its own and the
            // counter lookup is skipped.
            if (System.Diagnostics.PerformanceCounterCategory.Exists(category))
            {
                if (System.Diagnostics.PerformanceCounterCategory.CounterExists(name, category))
                {
                    return true;
                }

                FileLogger.Logger.Warn(string.Format("Counter '{0}' does not exist on this server.", name));
                return false;
            }

            FileLogger.Logger.Warn(string.Format("Counter category '{0}' does not exist on this server.", category));
            return false;
        }

        private void InitializeCounter(bool reset)
        {
            lock (InitializationLock)
            {
                try
                {
                    if (CanBeCreated())
                    {
                        // The process name becomes the instance name, so processes that share a
                        // name write to the same instance.
                        var instanceName = GetInstanceName();

                        if (!string.IsNullOrEmpty(instanceName))
                        {
                            // The final false opens the counter writable, which Increment,
                            // Decrement and RawValue assignment need.
                            counter = new System.Diagnostics.PerformanceCounter(category, name, instanceName, false);
                            if (reset)
                            {
                                counter.RawValue = 0;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during creation leaves the counter null. It is logged with the
                    // counter and category names and is not rethrown.
                    FileLogger.Logger.Error(string.Format("Could not create an instance of the counter '{0}' (category: '{1}')", name, category), ex);
                }
            }
        }

        private string GetInstanceName()
        {
            // Starts empty, so if the process name cannot be read the result is an empty string,
            // and InitializeCounter then creates no counter.
            string name = string.Empty;
            try
            {
                Process process = Process.GetCurrentProcess();
                name = process.ProcessName;
            }
            catch (Exception ex)
            {
                FileLogger.Logger.Error("Instance Name is not available", ex);
            }
            // Also runs after the exception path, so an unreadable name is logged both with and
            // without the exception.
            if (string.IsNullOrEmpty(name))
            {
                FileLogger.Logger.Error("Instance Name is not available");
            }
            return name;
        }
        #endregion//Private methods
    }
}
