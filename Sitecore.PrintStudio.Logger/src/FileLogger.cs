/*
 * Appends timestamped, level-tagged entries to a text log file and rolls the file over to a
 * timestamped copy once it reaches a size limit. The path is the configured folder plus a base
 * file name, optionally suffixed with a provider name, and ".txt" is added at each write. The
 * static Logger instance serves the library's own diagnostics, while GetLogger creates a separate
 * instance per provider. All instances share one static lock, so writes within the process run one
 * at a time. Write failures go to the Windows Application event log rather than being thrown.
 */
using Sitecore.PrintStudio.Logger.Settings;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Sitecore.PrintStudio.Logger
{
    public class FileLogger
    {
        /// <summary>
        /// Static, so it serializes writes from every FileLogger instance, not just one.
        /// </summary>
        private static readonly object WriteLock = new object();
        private static FileLogger fileLogger;
        /// <summary>
        /// Holds the folder, a separator and the base name, without the extension. A null or empty
        /// value turns every write into a no-op.
        /// </summary>
        private string filePath;

        public FileLogger()
        {
            // Reads the configuration section, which must exist, or construction throws on the
            // null Settings.
            FilePath = LoggerSettings.Settings.LogFolder;
            MaxSizeInBytes = LoggerSettings.Settings.LogMaxSizeInBytes;
        }

        public FileLogger(string filePath, int maxSizeInBytes)
        {
            FilePath = filePath;
            MaxSizeInBytes = maxSizeInBytes;
        }

        public static FileLogger Logger
        {
            get
            {
                // Created on first access, using the configured folder and size limit.
                if (fileLogger == null)
                {
                    fileLogger = new FileLogger();
                }
                return fileLogger;
            }
        }

        public string FilePath
        {
            get
            {
                return filePath;
            }
            set
            {
                filePath = value;
                // For example, a folder of C:\Logs with no configured file name becomes
                // C:\Logs\AppLog. A null or empty folder is stored as given, which leaves the
                // logger disabled.
                if (!string.IsNullOrEmpty(value))
                {
                    if (!filePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        filePath += Path.DirectorySeparatorChar;
                    }
                    filePath += LogFileName;
                }
            }
        }


        public string ProviderName { get; set; }

        /// <summary>
        /// Before a write, a file whose length is at or above this value is rolled over. With 0,
        /// any existing file is rolled over on every write.
        /// </summary>
        public int MaxSizeInBytes { get; set; }
        // in bytes


        public string Extention
        {
            get
            {
                return ".txt";
            }
        }

        private string LogFileName
        {
            get
            {
                string logFileName = LoggerSettings.Settings.LogFileName;
                if (string.IsNullOrEmpty(logFileName))
                {
                    logFileName = "AppLog";
                }
                else
                {
                    // Drops everything from the first dot, so "Print.log" becomes "Print". A name
                    // starting with a dot is kept whole, because the index is 0 and the check
                    // needs more than 0.
                    int indexOf = logFileName.IndexOf(".");
                    if (indexOf > 0)
                    {
                        logFileName = logFileName.Remove(indexOf);
                    }
                }
                return logFileName;
            }
        }

        public static FileLogger GetLogger(string providerName)
        {
            // Each call creates a new instance from the default settings. For example,
            // C:\Logs\AppLog with provider "Pdf" becomes C:\Logs\AppLog_Pdf, giving each provider
            // its own file.
            FileLogger logger = new FileLogger();
            logger.InitFilePath(providerName);
            return logger;
        }

        public void InitFilePath(string providerName)
        {
            // With no configured path, only the provider name is recorded. Each further call
            // appends another suffix to the path.
            if (!string.IsNullOrEmpty(filePath))
            {
                filePath = filePath+"_" +providerName;
            }
            ProviderName = providerName;
        }

        public void WriteCatchToFile(string message)
        {
            WriteCatchToFile(message, LoggingMessageType.Info);
        }

        public void WriteCatchToFile(string message, LoggingMessageType messageType)
        {
            WriteCatchToFile(message, null, messageType);
        }

        public void WriteCatchToFile(string message, Exception exc)
        {
            WriteCatchToFile(message, exc, LoggingMessageType.Error);
        }

        public void WriteCatchToFile(string message, Exception exc, LoggingMessageType messageType)
        {
            if (!string.IsNullOrEmpty(filePath))
            {
                try
                {
                    // One writer at a time in this process, whichever logger writes.
                    lock (WriteLock)
                    {
                        FileInfo file = new FileInfo(filePath + Extention);
                        // The size is checked before writing, so the entry that crosses the limit
                        // still goes into the old file, and the next write moves it aside and
                        // starts a new one.
                        if (file.Exists && file.Length >=MaxSizeInBytes)
                        {
                            // The year-to-seconds pattern gives names such as
                            // AppLog_yyyyMMddHHmmss.txt. The Replace calls remove any separators
                            // the installed culture's format could produce.
                            string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InstalledUICulture.DateTimeFormat).Replace(":", "_").Replace("/", "_").Replace("\\", string.Empty);
                            string newFile = filePath +"_"+ timestamp + Extention;
                            File.Move(filePath + Extention, newFile);
                        }

                        // CreateText starts a new file, and AppendText is used otherwise. Each
                        // writer is disposed after the single entry.
                        if (!File.Exists(filePath + Extention))
                        {
                            using (StreamWriter streamWriter = File.CreateText(filePath + Extention))
                            {
                                LogEntry(message, exc, messageType, streamWriter);
                            }
                        }
                        else
                        {
                            using (StreamWriter streamWriter = File.AppendText(filePath + Extention))
                            {
                                LogEntry(message, exc, messageType, streamWriter);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in moving, creating or writing the file lands here. It is
                    // recorded in the Application log as two entries, the stack trace first and
                    // then the message.
                    EventLog eventLog = new EventLog
                    {
                        Log = "Application",
                        Source = "WriteCatchToFile"
                    };
                    try
                    {
                        eventLog.WriteEntry(ex.StackTrace);
                        eventLog.WriteEntry(ex.Message);
                    }
                    catch (Exception)
                    {
                        // Where the event source can't be created either, the entry is lost.
                    }
                    finally
                    {
                        eventLog.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Debug entries are tagged INFO, because LoggingMessageType has no debug level.
        /// </summary>
        public void  Debug(string message)
        {
            WriteCatchToFile(message, LoggingMessageType.Info);
        }

        public void Debug(string message, Exception exception)
        {
            WriteCatchToFile(message, exception, LoggingMessageType.Info);
        }

        public void Info(string message)
        {
            WriteCatchToFile(message, LoggingMessageType.Info);
        }

        public void Info(string message, Exception exception)
        {
            WriteCatchToFile(message, exception, LoggingMessageType.Info);
        }

        public void InfoFormat(string format, object arg0)
        {
            WriteCatchToFile(string.Format(format, arg0), LoggingMessageType.Info);
        }

        public void InfoFormat(string format, params object[] args)
        {
            WriteCatchToFile(string.Format(format, args), LoggingMessageType.Info);
        }

        public void InfoFormat(IFormatProvider provider, string format, params object[] args)
        {
            WriteCatchToFile(string.Format(provider,format, args), LoggingMessageType.Info);
        }
      

        public void InfoFormat(string format, object arg0, object arg1)
        {
            WriteCatchToFile(string.Format(format, arg0, arg1), LoggingMessageType.Info);
        }

        public void InfoFormat(string format, object arg0, object arg1, object arg2)
        {
            WriteCatchToFile(string.Format(format, arg0, arg1, arg2), LoggingMessageType.Info);
        }

        public void Error(string message)
        {
            WriteCatchToFile(message, LoggingMessageType.Error);
        }

        public void Error(string message, Exception exception)
        {
            WriteCatchToFile(message, exception, LoggingMessageType.Error);
        }

        public void Error(Exception exception)
        {
            // The message is empty, so the first line holds only the timestamp and ERROR, followed
            // by the exception's message and stack trace.
            WriteCatchToFile(string.Empty, exception, LoggingMessageType.Error);
        }

        public void Warn(string message)
        {
            WriteCatchToFile(message, LoggingMessageType.Warn);
        }

        public void Warn(string message, Exception exception)
        {
            WriteCatchToFile(message, exception, LoggingMessageType.Warn);
        }

        private static void LogEntry(string message, Exception exc, LoggingMessageType messageType, StreamWriter streamWriter)
        {
            string messageTypeStr = string.Empty;
            // None, or any other unlisted value, leaves the tag empty, so the line carries two
            // spaces between the timestamp and the message.
            switch (messageType)
            {
                case LoggingMessageType.Warn:
                    messageTypeStr = "Warning";
                    break;
                case LoggingMessageType.Error:
                    messageTypeStr = "Error";
                    break;
                case LoggingMessageType.Fatal:
                    messageTypeStr = "Fatal";
                    break;
                case LoggingMessageType.Info:
                    messageTypeStr = "Info";
                    break;
            }
            // Write to the file:
            streamWriter.Write(DateTime.Now.ToString(CultureInfo.InvariantCulture));
            // Each entry is one line of an invariant-culture timestamp, the upper-case level and
            // the message. When an exception is given, two more lines follow with its message and
            // stack trace.
            streamWriter.Write(" ");
            streamWriter.Write(messageTypeStr.ToUpper());
            streamWriter.Write(" ");
            streamWriter.WriteLine(message);
            if (exc != null)
            {
                streamWriter.WriteLine(exc.Message);
                streamWriter.WriteLine(exc.StackTrace);
            }
            // Close the stream:
            streamWriter.Close();

        }
    }
}
