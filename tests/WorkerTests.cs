/*
 * Drives the three background workers, each on its own thread through Env.RunUntil. Scheduled
 * moves due groups from Schedule to Scheduled and their jobs to per-service queues. ResultHandler
 * folds results from Results back into their group in Scheduled. TaskLogger takes finished groups
 * out of Scheduled, mails them, writes a group log and updates Logs/Statistics.Xml. Each test
 * checks queues, files and mail after its worker stops.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Sitecore.PrintStudio.DashBoardServer;
using Xunit;

namespace DashBoardServer.Tests
{
    public class WorkerTests
    {
        /// <summary>
        /// With the colons dropped, this name gives the group log file name asserted below.
        /// </summary>
        private const string Groupname = "Weekly_2026-01-01T09:00:00";

        public WorkerTests()
        {
            Env.Reset();
        }

        [Fact]
        public void SchedulerSplitsDueGroupsIntoJobsAndKeepsRepeatingAndFutureOnes()
        {
            // PublishPdf at priority 3 and PublishZip at 5, so the service queue should hand out
            // Zip first.
            string jobs = Env.Job("PublishPdf", 3) + Env.Job("PublishZip", 5);
            // Built once so its exact XML can be compared after it returns to Schedule unchanged.
            string future = Env.Group("Future", Env.Schedule(DateTime.UtcNow.AddHours(1), 0), jobs);
            // Once and Hourly were both due a minute ago. Once has a zero interval; Hourly repeats
            // every hour.
            Env.Put("Schedule", 0, Env.Group("Once", Env.Schedule(DateTime.UtcNow.AddMinutes(-1), 0), jobs));
            Env.Put("Schedule", 0, Env.Group("Hourly", Env.Schedule(DateTime.UtcNow.AddMinutes(-1), 1), jobs));
            Env.Put("Schedule", 0, future);
            Scheduled scheduled = new Scheduled();

            // Done when Once and Hourly have both reached Scheduled. Future is not due, so it
            // never arrives.
            Env.RunUntil(scheduled.Distribute, scheduled.StopRunning, () => Env.Messages("Scheduled").Length == 2);

            // A distributed group's name gains a suffix, and its jobs carry the same suffixed
            // name.
            XmlDocument once = Env.Messages("Scheduled").Single(group => group.Text("//Groupname").StartsWith("Once_"));
            // TotalMsgs becomes the job count, 2, and the jobs are removed from the group's copy
            // in Scheduled.
            Assert.Equal("2", once.Text("//TotalMsgs"));
            Assert.Null(once.SelectSingleNode("//Job"));
            XmlDocument[] queued = Env.Messages("InDesignServer").Where(job => job.Text("//Groupname") == once.Text("//Groupname")).ToArray();
            // Priority 5 before 3, so Zip is queued ahead of Pdf.
            Assert.Equal(new[] { "PublishZip", "PublishPdf" }, queued.Select(job => job.Text("//Param[@Type='Method']/@Value")));
            Assert.All(queued, job => Assert.NotEmpty(job.Text("//ServiceInfo/Start")));
            XmlDocument[] waiting = Env.Messages("Schedule");
            Assert.Contains(future, waiting.Select(group => group.OuterXml));
            // Hourly is put back into Schedule with its Start moved forward past now.
            Assert.True(DateTime.Parse(waiting.Single(group => group.Text("//Groupname") == "Hourly").Text("//Start")) > DateTime.UtcNow);
        }

        [Fact]
        public void SchedulerReadsStartTimesAsUniversalTimeInAnyZoneAndCulture()
        {
            string interval = "<Interval Year=\"{0}\" Month=\"0\" Day=\"0\" Hour=\"0\" Minute=\"0\" />";
            Env.Put("Schedule", 0, Env.Group("Zulu", $"<Schedule><Start>{DateTime.UtcNow.AddHours(-1):s}Z</Start>{string.Format(interval, 0)}</Schedule>", Env.Job("PublishPdf", 3)));
            // A past start with a one-year interval. The next start must advance by whole years
            // while the month, day and hour stay as they are.
            Env.Put("Schedule", 0, Env.Group("Yearly", $"<Schedule><Start>2020-03-05T10:00:00</Start>{string.Format(interval, 1)}</Schedule>", Env.Job("PublishPdf", 3)));
            Scheduled scheduled = new Scheduled();
            // A non-UTC zone and a day-first culture expose any local-time or culture-dependent
            // parsing of Start; the finally restores both.
            Environment.SetEnvironmentVariable("TZ", "Asia/Karachi");
            TimeZoneInfo.ClearCachedData();
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-GB");
            try
            {
                Env.RunUntil(scheduled.Distribute, scheduled.StopRunning, () => Env.Messages("Scheduled").Length == 2);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", null);
                TimeZoneInfo.ClearCachedData();
                CultureInfo.DefaultThreadCurrentCulture = null;
            }

            // Reads the stored Start back as UTC. The year is ignored, and the check expects 10:00
            // unchanged, so no zone offset was applied.
            DateTime next = new Converter().ConvertToUniversalTime(Assert.Single(Env.Messages("Schedule")).Text("//Start"));
            Assert.Equal("03-05 10:00", next.ToString("MM-dd HH:mm"));
        }

        [Fact]
        public void ResultHandlerFoldsEachResultIntoItsGroup()
        {
            // A group expecting 2 results, with no jobs yet.
            Env.Put("Scheduled", 0, Env.Group(Groupname, string.Empty, string.Empty, 2));
            // Failure is queued at priority 5 and Success at 3, so the Zip result is handled first
            // and its job is appended first.
            Env.Put("Results", 5, Env.Job("PublishZip", 5, Groupname, Env.Failure));
            Env.Put("Results", 3, Env.Job("PublishPdf", 3, Groupname, Env.Success));
            ResultHandler handler = new ResultHandler();

            Env.RunUntil(handler.StartLogging, handler.StopRunning, () => Env.Messages("Results").Length == 0);

            XmlDocument group = Assert.Single(Env.Messages("Scheduled"));
            // The Success result is expected to count as succeeded and the Failure result as
            // failed.
            Assert.Equal("1", group.Text("//SucceededMsgs"));
            Assert.Equal("1", group.Text("//FailedMsgs"));
            Assert.Equal(new[] { "PublishZip", "PublishPdf" }, group.SelectNodes("//Jobs/Job/Params/Param[@Type='Method']/@Value").Cast<XmlNode>().Select(method => method.Value));
            // Each job's ServiceInfo/End is expected to be overwritten when its result is folded
            // in.
            Assert.All(group.SelectNodes("//Jobs/Job/ServiceInfo/End").Cast<XmlNode>(), end => Assert.NotEqual("2026-01-01T09:02:00", end.InnerText));
        }

        [Fact]
        public void TaskLoggerMailsLogsCountsAndKeepsAFinishedGroupThatFailed()
        {
            string jobs = Env.Job("PublishPdf", 3, Groupname, Env.Success) + Env.Job("PublishZip", 5, Groupname, Env.Failure);
            // Unfinished has 1 of 2 results, so it must stay. The other group has 1 success and 1
            // failure out of 2, so it is finished.
            Env.Put("Scheduled", 0, Env.Group("Unfinished", string.Empty, string.Empty, 2, 1));
            Env.Put("Scheduled", 0, Env.Group(Groupname, string.Empty, jobs, 2, 1, 1));
            // Seeds one PublishPdf success of 20 seconds; the totals below add to it.
            File.WriteAllText("Logs/Statistics.Xml", "<Statistics><Plug-Ins><Plug-In Method=\"PublishPdf\"><NrSucceeded>1</NrSucceeded><TotalTime>00:00:20</TotalTime></Plug-In></Plug-Ins></Statistics>");
            TaskLogger logger = new TaskLogger();

            using (SmtpListener smtp = new SmtpListener())
            {
                // Done once only Unfinished remains in Scheduled.
                Env.RunUntil(logger.StartLogging, logger.StopRunning, () => Env.Messages("Scheduled").Length == 1);

                string mail = Assert.Single(smtp.Mails);
                Assert.Contains("Subject: Catalogue published", mail);
                Assert.Contains("Cc: carl@localhost", mail);
                // Links in job order: the PDF and ZIP from Success, then the single link from
                // Failure.
                Assert.Contains("<A href=\"http://localhost/out/catalogue.pdf\">Download pdf</A><BR/><BR/><A href=\"http://localhost/out/catalogue.zip\">Download zip</A><BR/><BR/><A href=\"http://localhost/out/partial.indd\">Download indd</A>", mail);
            }

            Assert.Equal("Unfinished", Assert.Single(Env.Messages("Scheduled")).Text("//Groupname"));
            // The finished group contains a failed job, so it is also copied to FailedJobs.
            Assert.Equal(Groupname, Assert.Single(Env.Messages("FailedJobs")).Text("//Groupname"));
            // The group log is written indented, with General as the first child element.
            Assert.Contains($"\n   <General>\n      <Groupname>{Groupname}</Groupname>", File.ReadAllText("Logs/Weekly_2026-01-01T090000.xml").Replace("\r", string.Empty));
            XmlDocument statistics = new XmlDocument();
            statistics.Load("Logs/Statistics.Xml");
            // Success spans 30 s and Failure 10 s. PublishPdf totals 20 + 30 = 50 s and PublishZip
            // gets the 10 s failure. The user and the service sum both results, 40 s, and the
            // service is the empty ServiceInfo Name. The queue sums two 2-minute ServiceInfo
            // spans, 4 minutes.
            Assert.Equal("2 0 00:00:50", Counts(statistics, "//Plug-In[@Method='PublishPdf']"));
            Assert.Equal("0 1 00:00:10", Counts(statistics, "//Plug-In[@Method='PublishZip']"));
            Assert.Equal("1 1 00:00:40", Counts(statistics, "//Company[@Name='Northwind']/Users/User[@Name='ann']"));
            Assert.Equal("1 1 00:00:40", Counts(statistics, "//Service[@Name='']"));
            Assert.Equal("1 1 00:04:00", Counts(statistics, "//Queue[@Name='InDesignServer']"));
        }

        [Fact]
        public void GroupWithoutCcSendsNoMailButIsStillLoggedAndRemoved()
        {
            // An empty cc removes the CC element from the mail settings.
            Env.Put("Scheduled", 0, Env.Group(Groupname, string.Empty, Env.Job("PublishPdf", 3, Groupname, Env.Success), 1, 1, 0, string.Empty));
            TaskLogger logger = new TaskLogger();

            using (SmtpListener smtp = new SmtpListener())
            {
                Env.RunUntil(logger.StartLogging, logger.StopRunning, () => Env.Messages("Scheduled").Length == 0);

                Assert.Empty(smtp.Mails);
            }

            // The missing CC is logged as an EmailNotification error. The group's log file is
            // still written, and with no failures nothing goes to FailedJobs.
            Assert.Contains("ERROR EmailNotification", Env.Log());
            Assert.True(File.Exists("Logs/Weekly_2026-01-01T090000.xml"));
            Assert.Empty(Env.Messages("FailedJobs"));
        }

        /// <summary>
        /// Joins NrSucceeded, NrFailed and TotalTime with spaces; throws if the node or any of
        /// these children is missing.
        /// </summary>
        private static string Counts(XmlNode statistics, string xpath)
        {
            XmlNode node = statistics.SelectSingleNode(xpath);
            return $"{node.Text("NrSucceeded")} {node.Text("NrFailed")} {node.Text("TotalTime")}";
        }
    }
}
