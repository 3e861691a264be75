/*
 * Lazily builds one shared file logger for the dashboard web service and hands it out through a
 * static property, creating it under a lock so concurrent first callers all receive the same
 * object.
 */
using Sitecore.PrintStudio.Logger;

namespace Sitecore.PrintStudio.DashBoardServer
{
    public class LoggingManager
    {
        private static LoggingManager instance;
        private IPrintLoggingHelper dashBoardWebServiceLogger = null;

        private static readonly object Padlock = new object();

        /// <summary>
        /// Private, so the property below is the only place an instance is created.
        /// </summary>
        private LoggingManager()
        {
        }

        public static IPrintLoggingHelper DashBoardWebServiceLogger
        {
            get
            {
                // The lock is taken on every read, not just the first.
                lock (Padlock)
                {
                    if (instance == null)
                    {
                        instance = new LoggingManager();
                    }

                    // The logger is created on first access rather than in the constructor.
                    if (instance.dashBoardWebServiceLogger == null)
                    {
                        instance.dashBoardWebServiceLogger = new FileLoggingHelper("DashBoardWebServiceLogger");
                    }
                    return instance.dashBoardWebServiceLogger;
                }
            }
        }
    }
}
