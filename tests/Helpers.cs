/*
 * Shared test fixtures. Env deletes and recreates the queue and log folders, builds job, group and
 * schedule XML, and puts messages into and reads them from queues through MSMQFunctions. It also
 * runs a worker loop on its own thread until a condition holds or 20 seconds pass. SmtpListener
 * accepts SMTP sessions on a loopback port and keeps each DATA body so tests can inspect the mail
 * sent. Most tests call Env.Reset first, so each starts with no queues and an empty Logs folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Sitecore.PrintStudio.DashBoardServer;
using Xunit;

// The tests share the queue and log folders, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DashBoardServer.Tests
{
    internal static class Env
    {
        /// <summary>
        /// Plugin result documents. Success spans 30 seconds and names a Link and a ZipLink.
        /// Failure spans 10 seconds and names only a Link. WorkerTests expects exactly these links
        /// in the mail and these spans in the statistics.
        /// </summary>
        public const string Success = "<DBPublishResult><Message>Success</Message><PluginInfo><PluginStart>2026-01-01T09:00:05</PluginStart><PluginEnd>2026-01-01T09:00:35</PluginEnd><OutputFile><Link>http://localhost/out/catalogue.pdf</Link><ZipLink>http://localhost/out/catalogue.zip</ZipLink></OutputFile></PluginInfo></DBPublishResult>";
        public const string Failure = "<DBPublishResult><Message>Font missing</Message><PluginInfo><PluginStart>2026-01-01T09:01:00</PluginStart><PluginEnd>2026-01-01T09:01:10</PluginEnd><OutputFile><Link>http://localhost/out/partial.indd</Link></OutputFile></PluginInfo></DBPublishResult>";

        // The job counters' category, created as an installer would before the server runs.
        static Env()
        {
            // The Exists check lets the category survive across runs, because Create would fail on
            // one that already exists. The category is multi-instance and holds the two 64-bit
            // item counters named below.
            if (!PerformanceCounterCategory.Exists("Sitecore.PrintStudio"))
            {
                PerformanceCounterCategory.Create("Sitecore.PrintStudio", string.Empty, PerformanceCounterCategoryType.MultiInstance, new CounterCreationDataCollection
                {
                    new CounterCreationData("Jobs.ExecutedJobsCount", string.Empty, PerformanceCounterType.NumberOfItems64),
                    new CounterCreationData("Jobs.ExecutionTime", string.Empty, PerformanceCounterType.NumberOfItems64)
                });
            }
        }

        /// <summary>
        /// Deletes private$, which holds every queue, and Logs, then recreates only Logs. Queues
        /// therefore reappear only when code creates them, and Messages returns nothing for them
        /// until then.
        /// </summary>
        public static void Reset()
        {
            foreach (string folder in new[] { "private$", "Logs" })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            Directory.CreateDirectory("Logs");
        }

        /// <summary>
        /// Reads the whole default log. This throws if nothing has been logged since Reset.
        /// </summary>
        public static string Log()
        {
            return File.ReadAllText("Logs/Tests.txt");
        }

        /// <summary>
        /// Builds an InDesignServer job. The priority here only fills the Priority param; Put takes
        /// the queue priority separately, so tests pass the same number twice. ServiceInfo Start
        /// and End are two minutes apart, and the queue statistics sum these spans.
        /// </summary>
        public static string Job(string method, int priority, string groupname = "", string result = "")
        {
            return $"<Job><Groupname>{groupname}</Groupname><Params><Param Type=\"ServiceType\" Value=\"InDesignServer\" /><Param Type=\"Priority\" Value=\"{priority}\" /><Param Type=\"Method\" Value=\"{method}\" /></Params><ServiceInfo><Name></Name><Start>2026-01-01T09:00:00</Start><End>2026-01-01T09:02:00</End></ServiceInfo><Result>{result}</Result></Job>";
        }

        /// <summary>
        /// Builds a publish group with its counters under General, an optional schedule, mail
        /// settings and the given jobs. Passing an empty cc drops the CC element entirely, which
        /// GroupWithoutCcSendsNoMailButIsStillLoggedAndRemoved relies on.
        /// </summary>
        public static string Group(string name, string schedule, string jobs, int total = 0, int succeeded = 0, int failed = 0, string cc = "<CC>carl@localhost</CC>")
        {
            return $"<PublishGroup><General><Groupname>{name}</Groupname><TotalMsgs>{total}</TotalMsgs><SucceededMsgs>{succeeded}</SucceededMsgs><FailedMsgs>{failed}</FailedMsgs></General>{schedule}<Userinfo><Username>ann</Username><Company>Northwind</Company></Userinfo><Logging><ResponseType>Email</ResponseType><Email><Address>ann@localhost;bob@localhost;</Address>{cc}<BCC></BCC><Subject>Catalogue published</Subject><Type>HTML</Type></Email></Logging><Jobs>{jobs}</Jobs></PublishGroup>";
        }

        /// <summary>
        /// Writes Start in the sortable "s" format with no zone suffix. Only the hour interval
        /// varies.
        /// </summary>
        public static string Schedule(DateTime start, int hours)
        {
            return $"<Schedule><Start>{start:s}</Start><Interval Year=\"0\" Month=\"0\" Day=\"0\" Hour=\"{hours}\" Minute=\"0\" /><End>0001-01-01T00:00:00</End></Schedule>";
        }

        /// <summary>
        /// The queue is created first because Reset removes every queue, and sending to a missing
        /// queue throws.
        /// </summary>
        public static void Put(string queue, int priority, string body)
        {
            MSMQFunctions queues = new MSMQFunctions();
            queues.CreateQueue(queue, false);
            queues.WriteMessage(queue, priority, body);
        }

        /// <summary>
        /// The bodies in a queue; none while the queue is still to be created.
        /// </summary>
        public static XmlDocument[] Messages(string queue)
        {
            // A snapshot in queue order: higher priority first, then send order. Every body is
            // parsed as XML, so a non-XML body throws here.
            return (new MSMQFunctions().GetAllMessages(queue) ?? new Message[0]).Select(message => Xml((string)message.Body)).ToArray();
        }

        public static XmlDocument Xml(string text)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(text);
            return document;
        }

        public static string Text(this XmlNode node, string xpath)
        {
            // If xpath matches nothing, SelectSingleNode returns null and this throws, which fails
            // the calling test at that point.
            return node.SelectSingleNode(xpath).InnerText;
        }

        /// <summary>
        /// Runs a worker's loop on its own thread until done holds, then stops it.
        /// </summary>
        public static void RunUntil(ThreadStart loop, Action stop, Func<bool> done)
        {
            Thread thread = new Thread(loop);
            thread.Start();
            // Polls done every 50 ms for at most 20 seconds. Stop is called and the thread joined
            // whether or not done held, and the final assert fails the test on timeout. The loop
            // must return after stop, or Join never returns.
            DateTime until = DateTime.Now.AddSeconds(20);
            while (!done() && DateTime.Now < until)
            {
                Thread.Sleep(50);
            }
            stop();
            thread.Join();
            Assert.True(done());
        }
    }

    /// <summary>
    /// Takes mail on the port that the tests' App.config gives SmtpClient, and keeps each message.
    /// </summary>
    internal sealed class SmtpListener : IDisposable
    {
        /// <summary>
        /// Binds loopback port 2526 on construction, so a second listener alive at the same time
        /// fails to start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 2526);
        public readonly List<string> Mails = new List<string>();

        public SmtpListener()
        {
            listener.Start();
            // A background thread, so a listener blocked in AcceptTcpClient cannot keep the test
            // process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            // Serves one client at a time. Dispose stops the listener, which makes AcceptTcpClient
            // throw SocketException or ObjectDisposedException; both are caught and end the thread
            // quietly.
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        StreamReader reader = new StreamReader(client.GetStream());
                        StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                        writer.WriteLine("220 localhost");
                        string line;
                        // Every command line gets 250 OK. After DATA, the lines up to a lone dot
                        // are kept as the mail text before that 250 is sent. QUIT ends the session
                        // with 221.
                        while ((line = reader.ReadLine()) != null && !line.StartsWith("QUIT"))
                        {
                            if (line.StartsWith("DATA"))
                            {
                                writer.WriteLine("354 go on");
                                StringBuilder mail = new StringBuilder();
                                while ((line = reader.ReadLine()) != ".")
                                {
                                    mail.AppendLine(line);
                                }
                                // Locked because this runs on the listener thread while tests read
                                // Mails from their own.
                                lock (Mails)
                                {
                                    Mails.Add(mail.ToString());
                                }
                            }
                            writer.WriteLine("250 OK");
                        }
                        writer.WriteLine("221 bye");
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
