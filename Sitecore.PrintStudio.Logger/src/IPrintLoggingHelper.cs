/*
 * Declares the log levels and the logging contract that FileLoggingHelper implements. FileLogger
 * writes None with an empty level tag.
 */
using System;

namespace Sitecore.PrintStudio.Logger
{
    public enum LoggingMessageType
    {
        Error,
        Fatal,
        Info,
        Warn,
        None
    }

    public interface IPrintLoggingHelper
    {
        void LogMessage(string message);
        void LogMessage(string message, LoggingMessageType messageType);
        void LogMessage(string message, Exception exc, LoggingMessageType messageType);
    }
}
