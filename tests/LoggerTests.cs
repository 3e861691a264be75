/*
 * Exercises FileLogger through five cases: the entry format and the rollover of a full file,
 * concurrent writes from four threads, a write that fails but must not throw, named provider
 * loggers writing to their own files, and a counter whose category is missing. Entries are matched
 * as date, time, level and message, with an exception's message and stack trace on the following
 * lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Sitecore.PrintStudio.DashBoardServer;
using Sitecore.PrintStudio.Logger;
using Xunit;

namespace DashBoardServer.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void FileLoggerWritesTypedEntriesAndRenamesAFullFileAside()
        {
            Env.Reset();
            // With a limit of 150, the first two entries fit. The third write finds the file full,
            // so the file is renamed to Tests_*.txt and "third" starts a fresh Tests.txt, as the
            // last two asserts check.
            FileLogger logger = new FileLogger("Logs", 150);
            logger.Info("first");
            try
            {
                throw new InvalidOperationException("boom");
            }
            catch (Exception ex)
            {
                logger.Warn("second", ex);
            }

            string entries = Env.Log();
            // The WARNING entry is followed by the exception's message and exactly one stack-trace
            // line, which names this test class.
            Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d INFO first\r?\n\S+ \S+ WARNING second\r?\nboom\r?\n.*LoggerTests.*\r?\n$", entries);
            logger.Error("third");

            Assert.Matches(@"^\S+ \S+ ERROR third\r?\n$", Env.Log());
            Assert.Equal(entries, File.ReadAllText(Assert.Single(Directory.GetFiles("Logs", "Tests_*.txt"))));
        }

        [Fact]
        public void WritesFromSeveralThreadsAtOnceAreAllKept()
        {
            Env.Reset();
            Thread[] threads = Enumerable.Range(0, 4).Select(_ => new Thread(() =>
            {
                for (int i = 0; i < 100; i++)
                {
                    FileLogger.Logger.Info("entry");
                }
            })).ToArray();

            Array.ForEach(threads, thread => thread.Start());
            Array.ForEach(threads, thread => thread.Join());

            // 4 threads × 100 entries = 400 lines; a lost or merged write would change the count.
            Assert.Equal(400, File.ReadAllLines("Logs/Tests.txt").Length);
        }

        [Fact]
        public void AFailedWriteIsNotThrownWhereNoEventSourceCanBeMade()
        {
            // Mono's event log store, put where it can't be written.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:/dev/null/eventlog");
            try
            {
                // There is no assert. The test passes only if Info returns even though the log
                // folder is missing and no event source can be made.
                new FileLogger("Logs/missing", 1000).Info("lost");
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }

        [Fact]
        public void ProviderLoggersWriteToTheirOwnFile()
        {
            Env.Reset();
            // Each named logger writes to Tests_<name>.txt, and none of the three writes the
            // default Tests.txt.
            FileLogger.GetLogger("Pdf").Error("by provider");
            new FileLoggingHelper("Helper").LogMessage("by helper");
            LoggingManager.DashBoardWebServiceLogger.LogMessage("by manager", LoggingMessageType.None);

            Assert.Matches(@" ERROR by provider\r?\n$", File.ReadAllText("Logs/Tests_Pdf.txt"));
            Assert.Matches(@" INFO by helper\r?\n$", File.ReadAllText("Logs/Tests_Helper.txt"));
            // LoggingMessageType.None writes an empty level, which leaves two spaces between the
            // time and the message.
            Assert.Matches(@"\d  by manager\r?\n$", File.ReadAllText("Logs/Tests_DashBoardWebServiceLogger.txt"));
            Assert.False(File.Exists("Logs/Tests.txt"));
        }

        [Fact]
        public void CounterOfAMissingCategoryStaysAtZeroAndWarns()
        {
            Env.Reset();
            // Names a category that the Env static constructor never creates.
            Sitecore.PrintStudio.Logger.Diagnostics.PerformanceCounter counter = new Sitecore.PrintStudio.Logger.Diagnostics.PerformanceCounter("Jobs.ExecutedJobsCount", "Missing.Category");

            // Both the value Increment returns and the current value stay 0. The missing category
            // is reported as a warning in the default log.
            Assert.Equal(0, counter.Increment());
            Assert.Equal(0, counter.Value);
            Assert.Contains("WARNING Counter category 'Missing.Category' does not exist on this server.", Env.Log());
        }
    }
}
