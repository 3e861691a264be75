/*
 * Calls DashBoardWebService directly, with no host. The tests check that Send stores a group in
 * Schedule, ReceiveJob hands out jobs by priority and moves each to SendJobs, and HandleResult
 * moves a job holding its result to Results. When the target queue is missing, the job stays where
 * it is.
 */
using System;
using System.IO;
using System.Xml;
using Sitecore.PrintStudio.DashBoardServer;
using Sitecore.PrintStudio.Logger.Diagnostics;
using Xunit;

namespace DashBoardServer.Tests
{
    public class WebServiceTests
    {
        private readonly DashBoardWebService service = new DashBoardWebService();

        public WebServiceTests()
        {
            Env.Reset();
            // The service's worker threads create these when it starts.
            new MSMQFunctions().CreateQueue("SendJobs", false);
            new MSMQFunctions().CreateQueue("Results", false);
        }

        [Fact]
        public void SendPutsTheGroupIntoSchedule()
        {
            // Send answers Success and stores the body exactly as given; even a bare element is
            // accepted.
            Assert.Equal("Success", service.Send("<PublishGroup />"));

            Assert.Equal("<PublishGroup />", Assert.Single(Env.Messages("Schedule")).OuterXml);
        }

        [Fact]
        public void ReceiveJobHandsOutTheHigherPriorityJobFirstAndCountsIt()
        {
            Env.Put("InDesignServer", 3, Env.Job("PublishPdf", 3));
            // Sent after the priority 3 job, yet expected first because of its higher priority.
            Env.Put("InDesignServer", 5, Env.Job("PublishZip", 5));
            Assert.False(service.HasJob("ImageProcessingService"));
            Assert.True(service.HasJob("InDesignServer"));
            // Read beforehand because the counter is shared across tests and keeps earlier counts.
            long executed = JobCounters.JobsExecuted.Value;

            XmlDocument job = Env.Xml(service.ReceiveJob("InDesignServer"));

            Assert.Equal("PublishZip", job.Text("//Param[@Type='Method']/@Value"));
            // ReceiveJob adds a JobID. Guid.Parse throws unless it is a GUID.
            Guid.Parse(job.Text("//JobID"));
            Assert.Equal(executed + 1, JobCounters.JobsExecuted.Value);
            // The handed-out job, ID included, waits in SendJobs until its result arrives.
            Assert.Equal(job.OuterXml, Assert.Single(Env.Messages("SendJobs")).OuterXml);
            Assert.Equal("PublishPdf", Env.Xml(service.ReceiveJob("InDesignServer")).Text("//Param[@Type='Method']/@Value"));
            // An empty string, not null, means no job is waiting.
            Assert.Equal(string.Empty, service.ReceiveJob("InDesignServer"));
        }

        [Fact]
        public void HandleResultPutsTheResultIntoItsJobAndMovesItToResults()
        {
            Env.Put("SendJobs", 3, "<Job><JobID>other</JobID><Result /></Job>");
            // Only the job whose JobID matches is taken; "other" must stay behind.
            Env.Put("SendJobs", 3, "<Job><JobID>42</JobID><Result /></Job>");

            Assert.Equal("Success", service.HandleResult("42", Env.Success));

            // The result document is placed inside the job's Result element.
            Assert.Equal($"<Job><JobID>42</JobID><Result>{Env.Success}</Result></Job>", Assert.Single(Env.Messages("Results")).OuterXml);
            Assert.Equal("other", Assert.Single(Env.Messages("SendJobs")).Text("//JobID"));
            // A second result for the same ID finds no job and gets this message back instead of
            // an exception.
            Assert.Equal("Message with JobID 42 not found in MessageQueue SendJobs", service.HandleResult("42", Env.Success));
        }

        [Fact]
        public void AJobOrResultThatCannotBePassedOnStaysInItsQueue()
        {
            // With SendJobs and Results removed, the moves cannot complete. ReceiveJob then
            // returns empty and HandleResult does not report Success, and each job stays in its
            // source queue.
            Directory.Delete("private$/SendJobs");
            Directory.Delete("private$/Results");
            Env.Put("InDesignServer", 3, Env.Job("PublishPdf", 3));

            Assert.Equal(string.Empty, service.ReceiveJob("InDesignServer"));
            Assert.Equal("PublishPdf", Assert.Single(Env.Messages("InDesignServer")).Text("//Param[@Type='Method']/@Value"));

            Env.Put("SendJobs", 3, "<Job><JobID>42</JobID><Result /></Job>");
            Assert.NotEqual("Success", service.HandleResult("42", Env.Success));
            Assert.Equal("42", Assert.Single(Env.Messages("SendJobs")).Text("//JobID"));
        }
    }
}
