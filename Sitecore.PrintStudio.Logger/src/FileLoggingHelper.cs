/*
 * Implements IPrintLoggingHelper by forwarding every call to a FileLogger created for the given
 * provider, so each helper writes to that provider's suffixed log file. Messages given without a
 * level are written as Info.
 */
using System;

namespace Sitecore.PrintStudio.Logger
{
    public class FileLoggingHelper : IPrintLoggingHelper
    {
        private readonly FileLogger logger;
        public FileLoggingHelper(string providerName)
        {
            logger = FileLogger.GetLogger(providerName);
        }

        #region IPrintLoggingHelper Members

        public void LogMessage(string message, LoggingMessageType messageType)
        {
            logger.WriteCatchToFile(message, messageType);
        }

        public void LogMessage(string message, Exception exc, LoggingMessageType messageType)
        {
            logger.WriteCatchToFile(message, exc, messageType);
        }

        public void LogMessage(string message)
        {
            logger.WriteCatchToFile(message, LoggingMessageType.Info);
        }

        #endregion
    }
}
