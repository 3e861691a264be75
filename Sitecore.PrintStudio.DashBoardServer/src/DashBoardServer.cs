/*
 * Runs as a Windows service that moves print jobs, carried as XML strings, through MSMQ queues
 * whose paths are a configured prefix plus a queue name. A WCF endpoint accepts job groups into
 * the Schedule queue. The Scheduled worker polls that queue each second and, once a group's start
 * time is due, splits it into one message per job in a queue named by the job's service type, then
 * parks the emptied group in Scheduled. Processing services pull a job, which is stamped with a
 * fresh JobID and held in SendJobs until its result is posted; posting the result moves the job to
 * Results. The ResultHandler worker polls Results and merges each finished job, with updated
 * success and failure counters, back into its group in Scheduled.
 */
using System;
using System.Diagnostics;
using Sitecore.PrintStudio.DashBoardClient;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Configuration;
using System.Messaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml;
namespace Sitecore.PrintStudio.DashBoardServer
{
	using Sitecore.PrintStudio.Logger;
	using static Sitecore.PrintStudio.Logger.FileLogger;
	using Sitecore.PrintStudio.Logger.Diagnostics;

	internal class Converter
	{
		/// <summary>
		/// Tries the invariant culture first and the current culture second. Both accept text
		/// without an offset as UTC and shift text with an offset into UTC, so a time written with
		/// a +02:00 offset comes back two hours earlier.
		/// </summary>
		internal DateTime ConvertToUniversalTime(string dateTimeString)
		{
			DateTime universalTime;
			if (DateTime.TryParse(dateTimeString, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out universalTime))
			{
				return universalTime;
			}
			if (DateTime.TryParse(dateTimeString, DateTimeFormatInfo.CurrentInfo, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out universalTime))
			{
				return universalTime;
			}
			// Text that neither culture can parse yields the current UTC time, so callers never
			// see a parse exception from here.
			return DateTime.UtcNow;
		}
	}
	/// <summary>
	/// Service shell that owns the three polling workers and the WCF host. Each worker runs its
	/// loop on its own thread, started in OnStart and asked to end in OnStop.
	/// </summary>
	public class DashBoardServer : ServiceBase
	{
		private readonly DashBoardWebServiceManager DashBoardManager;
		private readonly Scheduled scheduled;
		private readonly TaskLogger tasklogger;
		private readonly ResultHandler resulthandler;
		private Thread taskloggerThread;
		private Thread resulthandlerThread;
		private Thread scheduledThread;
		private IContainer components;
		public DashBoardServer()
		{
			this.InitializeComponent();
			this.tasklogger = new TaskLogger();
			this.resulthandler = new ResultHandler();
			this.scheduled = new Scheduled();
			this.DashBoardManager = new DashBoardWebServiceManager();
		}
		protected override void OnStart(string[] args)
		{
			try
			{
				// A thread is created only when none exists or the previous one never started or
				// has ended, so a repeated start does not run a second loop over the same worker.
				if (this.taskloggerThread == null || (this.taskloggerThread.ThreadState & (System.Threading.ThreadState.Unstarted | System.Threading.ThreadState.Stopped)) != 0)
				{
					this.taskloggerThread = new Thread(new ThreadStart(this.tasklogger.StartLogging));
					this.taskloggerThread.Start();
				}
				if (this.resulthandlerThread == null || (this.resulthandlerThread.ThreadState & (System.Threading.ThreadState.Unstarted | System.Threading.ThreadState.Stopped)) != 0)
				{
					this.resulthandlerThread = new Thread(new ThreadStart(this.resulthandler.StartLogging));
					this.resulthandlerThread.Start();
				}
				if (this.scheduledThread == null || (this.scheduledThread.ThreadState & (System.Threading.ThreadState.Unstarted | System.Threading.ThreadState.Stopped)) != 0)
				{
					this.scheduledThread = new Thread(new ThreadStart(this.scheduled.Distribute));
					this.scheduledThread.Start();
				}
				this.DashBoardManager.Start();
			}
			catch (Exception ex)
			{
				// Any failure is written to the Application event log and swallowed, so the
				// service still reports as started, and threads launched before the failure keep
				// running.
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "OnStart";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
		}
		protected override void OnStop()
		{
			// Stopping only clears each worker's running flag. The threads are not joined, so each
			// finishes its current pass and sleep before exiting; as foreground threads, they keep
			// the process alive until they do.
			if (this.taskloggerThread != null && this.taskloggerThread.IsAlive)
			{
				this.tasklogger.StopRunning();
			}
			if (this.resulthandlerThread != null && this.resulthandlerThread.IsAlive)
			{
				this.resulthandler.StopRunning();
			}
			if (this.scheduledThread != null && this.scheduledThread.IsAlive)
			{
				this.scheduled.StopRunning();
			}
			this.DashBoardManager.Stop();
		}
		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}
		private void InitializeComponent()
		{
			this.components = new Container();
			this.ServiceName = "Sitecore Print Studio Dashboard Server";
		}
	}
	/// <summary>
	/// WCF service implementation: callers add job groups, poll for and take jobs for a service
	/// type, and return results. Each call opens the queues it needs by path and reports failure
	/// through its return value instead of an exception.
	/// </summary>
	public class DashBoardWebService : IDashBoardWebService
	{
		/// <summary>
		/// Used as a plain prefix: each queue path is this value with the queue name appended, so
		/// the setting must already end with the separator the MSMQ path format expects.
		/// </summary>
		private readonly string queuespath = ConfigurationManager.AppSettings["PrintStudio.DBServer.QueuesPath"];
		private readonly MSMQFunctions msmqFunctions = new MSMQFunctions();
		public string Send(string xmlString)
		{
			// Stays empty unless the send completes, so callers get an empty string on any failure
			// and "Success" otherwise.
			string result = string.Empty;
			string path = this.queuespath + QueueNames.Schedule;
			try
			{
				this.msmqFunctions.CreateQueue(QueueNames.Schedule, false);
				MessageQueue messageQueue = new MessageQueue(path);
				Message message = new Message(xmlString);
				// The group is queued at the lowest priority, the same value (0) the distributor
				// uses when it requeues a group.
				message.Priority = MessagePriority.Lowest;
				messageQueue.Send(message);
				result = "Success";
			}
			catch (Exception ex)
			{
				Logger.WriteCatchToFile("Send: ", ex, LoggingMessageType.None);
			}
			return result;
		}
		public bool HasJob(string serviceType)
		{
			string path = this.queuespath + serviceType;
			bool result;
			try
			{
				// Creating the queue first means the first poll for a new service type answers
				// false instead of failing.
				this.msmqFunctions.CreateQueue(serviceType, false);
				MessageQueue queue = new MessageQueue(path);
				result = (queue.GetAllMessages().Length != 0);
			}
			catch (Exception ex)
			{
				result = false;
				Logger.WriteCatchToFile("HasJob: ", ex, LoggingMessageType.None);
			}
			return result;
		}
		public string ReceiveJob(string serviceType)
		{
			string result;
			try
			{
				DateTime startTime = DateTime.Now;
				// Peek, then receive by Id: another caller may take the same first message in
				// between. In that case the receive fails and returns null, and this call returns
				// an empty string rather than a job.
				Message message = this.PeekMessage(serviceType);
				if (message == null)
				{
					return string.Empty;
				}
				if (this.RecieveMessageByID(serviceType, message.Id) == null)
				{
					return string.Empty;
				}
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.LoadXml((string)message.Body);
				// Every taken job gets a new JobID, replacing any it carried. HandleResult later
				// finds the job in SendJobs by this value, and the returned XML is how the caller
				// learns it.
				Guid guid = Guid.NewGuid();
				XmlNode jobNode = xmlDocument.SelectSingleNode("//Job");
				// A body with no Job element is forwarded unchanged and without an ID.
				if (jobNode != null)
				{
					XmlNode jobIdNode = jobNode.SelectSingleNode("JobID");
					if (jobIdNode == null)
					{
						XmlElement element = xmlDocument.CreateElement("JobID");
						jobIdNode = jobNode.AppendChild(element);
					}
					jobIdNode.InnerText = guid.ToString();
				}
				message.Body = xmlDocument.OuterXml;
				Logger.WriteCatchToFile($"ReceiveJob {guid} service type {serviceType} sent to queue {QueueNames.SendJobs}");
				try
				{
					this.SendMessage(QueueNames.SendJobs, message);
				}
				catch
				{
					// Not passed on: the job goes back to its own queue instead of being lost.
					this.SendMessage(serviceType, message);
					throw;
				}
				// Counters move only after the job has reached SendJobs; execution time is
				// measured from the start of this call.
				JobCounters.SetExecutionTime(startTime);
				JobCounters.JobsExecuted.Increment();
				// The caller gets the rewritten XML with the new JobID, not the original body.
				result = xmlDocument.OuterXml;
			}
			catch (Exception ex)
			{
				result = string.Empty;
				Logger.WriteCatchToFile("ReceiveJob: ", ex, LoggingMessageType.None);
			}
			return result;
		}
		public string HandleResult(string jobID, string xmlResultString)
		{
			string result;
			try
			{
				// The lookup parses every message body in SendJobs, so its cost grows with the
				// number of jobs handed out and not yet answered.
				Message message = this.PeekMessageByJobID(QueueNames.SendJobs, jobID);
				if (message == null)
				{
					return $"Message with JobID {jobID} not found in MessageQueue {QueueNames.SendJobs}";
				}
				// A null here means the message was taken between the peek and the receive.
				if (this.RecieveMessageByID(QueueNames.SendJobs, message.Id) == null)
				{
					return "The message dissapeared probably by another service";
				}
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.LoadXml((string)message.Body);
				XmlNode resultNode = xmlDocument.SelectSingleNode("//Result");
				if (resultNode != null)
				{
					// The result text becomes the Result element's children, so it must be a
					// well-formed XML fragment. A Job without any Result element passes on with no
					// result attached.
					resultNode.InnerXml = xmlResultString;
				}
				message.Body = xmlDocument.OuterXml;
				try
				{
					this.SendMessage(QueueNames.Results, message);
				}
				catch
				{
					// Not passed on: the job goes back to SendJobs instead of being lost.
					this.SendMessage(QueueNames.SendJobs, message);
					throw;
				}
				result = "Success";
			}
			catch (Exception ex)
			{
				// Failures return the exception text instead of "Success", so callers tell
				// outcomes apart only by comparing with that string.
				result = ex.Message;
				Logger.WriteCatchToFile("HandleResult: ", ex, LoggingMessageType.None);
			}
			return result;
		}
		/// <summary>
		/// Removes the message with this Id. It returns null instead of throwing when the message
		/// is gone or the queue can't be read, which callers use to detect a lost race.
		/// </summary>
		private Message RecieveMessageByID(string queuename, string messageID)
		{
			Message result = null;
			string path = this.queuespath + queuename;
			try
			{
				MessageQueue messageQueue = new MessageQueue(path);
				// The string formatter lets Body be read back as the XML text, and SetAll loads
				// every message property, Id included.
				messageQueue.Formatter = new XmlMessageFormatter(new Type[]
				{
					typeof(string)
				});
				messageQueue.MessageReadPropertyFilter.SetAll();
				result = messageQueue.ReceiveById(messageID);
			}
			catch (Exception ex)
			{
				Logger.WriteCatchToFile("RecieveMessageByID: ", ex, LoggingMessageType.None);
			}
			return result;
		}
		/// <summary>
		/// Unlike the other helpers, this one rethrows after logging, so ReceiveJob and
		/// HandleResult can put the job back when forwarding fails.
		/// </summary>
		private void SendMessage(string queuename, Message msg)
		{
			string path = this.queuespath + queuename;
			try
			{
				MessageQueue messageQueue = new MessageQueue(path);
				messageQueue.Send(msg);
			}
			catch (Exception ex)
			{
				Logger.WriteCatchToFile("SendMessage: ", ex, LoggingMessageType.None);
				throw;
			}
		}
		/// <summary>
		/// Returns the first message of the queue's snapshot, or null when the queue is empty or
		/// unreadable; the message stays in the queue.
		/// </summary>
		private Message PeekMessage(string queuename)
		{
			string path = this.queuespath + queuename;
			Message result = null;
			try
			{
				this.msmqFunctions.CreateQueue(queuename, false);
				MessageQueue messageQueue = new MessageQueue(path);
				messageQueue.Formatter = new XmlMessageFormatter(new Type[]
				{
					typeof(string)
				});
				messageQueue.MessageReadPropertyFilter.SetAll();
				Message[] allMessages = messageQueue.GetAllMessages();
				foreach (Message message in allMessages)
				{
					result = message;
					break;
				}
			}
			catch (Exception ex)
			{
				Logger.WriteCatchToFile("PeekMessage: ", ex, LoggingMessageType.None);
			}
			return result;
		}
		/// <summary>
		/// Parses each body in turn and stops at the first whose Job/JobID text equals jobID
		/// exactly. A body that isn't valid XML throws, which ends the search with null.
		/// </summary>
		private Message PeekMessageByJobID(string queuename, string jobID)
		{
			Message result = null;
			string path = this.queuespath + queuename;
			try
			{
				this.msmqFunctions.CreateQueue(queuename, false);
				MessageQueue messageQueue = new MessageQueue(path);
				messageQueue.Formatter = new XmlMessageFormatter(new Type[]
				{
					typeof(string)
				});
				messageQueue.MessageReadPropertyFilter.SetAll();
				Message[] allMessages = messageQueue.GetAllMessages();
				foreach (Message message in allMessages)
				{
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.LoadXml((string)message.Body);
					XmlNode jobNode = xmlDocument.SelectSingleNode("//Job");
					if (jobNode != null)
					{
						XmlNode jobIdNode = jobNode.SelectSingleNode("JobID");
						// Only a JobID that is present and differs causes a skip, so a message
						// with no JobID, or no Job element at all, matches any ID.
						if (jobIdNode != null && jobID != jobIdNode.InnerText)
						{
							continue;
						}
					}
					result = message;
					break;
				}
			}
			catch (Exception ex)
			{
				Logger.WriteCatchToFile("PeekMessageByJobID: ", ex, LoggingMessageType.None);
			}
			return result;
		}
	}
	/// <summary>
	/// Wraps the WCF ServiceHost for DashBoardWebService; Start and Stop are called from the
	/// service's OnStart and OnStop.
	/// </summary>
	public class DashBoardWebServiceManager
	{
		private ServiceHost dashBoardServiceHost;
		public void Start()
		{
			try
			{
				// No base addresses are passed, so endpoints and addresses come from the
				// application's configuration file.
				this.dashBoardServiceHost = new ServiceHost(typeof(DashBoardWebService), new Uri[0]);
				this.dashBoardServiceHost.Open();
				Logger.WriteCatchToFile("DashBoardService started.");
			}
			catch (Exception ex)
			{
				Logger.WriteCatchToFile(ex.Message);
				// A failed open is logged and the host aborted; the queue workers keep running
				// without the endpoint.
				this.dashBoardServiceHost?.Abort();
			}
		}
		public void Stop()
		{
			if (this.dashBoardServiceHost != null)
			{
				this.dashBoardServiceHost.Close();
				// Clearing the field makes a second Stop do nothing.
				this.dashBoardServiceHost = null;
				Logger.WriteCatchToFile("DashBoardService closed.");
			}
		}
	}
	/// <summary>
	/// Queue helpers shared by the workers. Unlike DashBoardWebService, they report failures to the
	/// Windows Application event log and return null or do nothing instead of throwing.
	/// </summary>
	internal class MSMQFunctions
	{
		private readonly string queuespath = ConfigurationManager.AppSettings["PrintStudio.DBServer.QueuesPath"];
		public void CreateQueue(string queuename, bool transactional)
		{
			string path = this.queuespath + queuename;
			try
			{
				if (!MessageQueue.Exists(path))
				{
					MessageQueue messageQueue = MessageQueue.Create(path, transactional);
					// Only a newly created queue gets the access grant; an existing queue is left
					// as it is.
					messageQueue.SetPermissions("Administrator", MessageQueueAccessRights.FullControl, AccessControlEntryType.Allow);
				}
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "CreateQueue";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
		}
		public void WriteMessage(string queuename, int priority, string message)
		{
			string path = this.queuespath + queuename;
			try
			{
				MessageQueue messageQueue = new MessageQueue(path);
				Message queueMessage = new Message(message);
				// The int is cast straight to MessagePriority, so 0 is Lowest; the distributor
				// passes the job's Priority parameter here.
				queueMessage.Priority = (MessagePriority)priority;
				messageQueue.Send(queueMessage);
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "WriteMessage";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
		}
		public Message RecieveMessage(string queuename)
		{
			Message result = null;
			string path = this.queuespath + queuename;
			try
			{
				MessageQueue messageQueue = new MessageQueue(path);
				messageQueue.Formatter = new XmlMessageFormatter(new Type[]
				{
					typeof(string)
				});
				messageQueue.MessageReadPropertyFilter.SetAll();
				// Receive with no timeout waits until a message arrives, blocking the calling
				// thread.
				result = messageQueue.Receive();
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "ReceiveMessage";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
			return result;
		}
		/// <summary>
		/// Used to delete a message after processing; a missing message is logged and yields null.
		/// </summary>
		public Message RecieveMessageByID(string queuename, string messageID)
		{
			Message result = null;
			string path = this.queuespath + queuename;
			try
			{
				MessageQueue messageQueue = new MessageQueue(path);
				messageQueue.Formatter = new XmlMessageFormatter(new Type[]
				{
					typeof(string)
				});
				messageQueue.MessageReadPropertyFilter.SetAll();
				result = messageQueue.ReceiveById(messageID);
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "ReceiveMessageByID";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
			return result;
		}
		/// <summary>
		/// Returns a snapshot array, or null on failure. Callers iterate the array directly, so a
		/// null makes their foreach throw into their own catch, ending that pass.
		/// </summary>
		public Message[] GetAllMessages(string queuename)
		{
			Message[] result = null;
			string path = this.queuespath + queuename;
			try
			{
				MessageQueue messageQueue = new MessageQueue(path);
				messageQueue.Formatter = new XmlMessageFormatter(new Type[]
				{
					typeof(string)
				});
				messageQueue.MessageReadPropertyFilter.SetAll();
				result = messageQueue.GetAllMessages();
				messageQueue.Close();
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "ReceiveMessageByID";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
			return result;
		}
	}
	internal static class Program
	{
		internal static void Main()
		{
			ServiceBase.Run(new ServiceBase[]
			{
				new DashBoardServer()
			});
		}
	}
	/// <summary>
	/// Queue names appended to the configured path prefix. Schedule holds pending groups, Scheduled
	/// the running groups, SendJobs the jobs handed out, and Results the jobs that have results.
	/// </summary>
	public class QueueNames
	{
		public const string Schedule = "Schedule";
		public const string Scheduled = "Scheduled";
		public const string FailedJobs = "FailedJobs";
		public const string Results = "Results";
		public const string SendJobs = "SendJobs";
		public const string InDesignServer = "InDesignServer";
		public const string ImageProcessingService = "ImageProcessingService";
	}
	/// <summary>
	/// Merges finished jobs from Results back into their group message in Scheduled; it runs on its
	/// own thread started by DashBoardServer.
	/// </summary>
	internal class ResultHandler
	{
		private readonly MSMQFunctions msmqFunctions = new MSMQFunctions();
		/// <summary>
		/// Plain bool, read by the loop on the worker thread and cleared by StopRunning from the
		/// service thread.
		/// </summary>
		private bool running = true;
		public void StartLogging()
		{
			try
			{
				this.msmqFunctions.CreateQueue(QueueNames.Results, false);
				this.msmqFunctions.CreateQueue(QueueNames.Scheduled, false);
				while (this.running)
				{
					this.SetResultsToGroup();
					// Pauses 10 ms between passes. Each pass reads the whole Results queue and,
					// for each result, the whole Scheduled queue.
					Thread.Sleep(10);
				}
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "StartLogging";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
		}
		public void StopRunning()
		{
			this.running = false;
		}
		private void SetResultsToGroup()
		{
			try
			{
				Message[] allMessages = this.msmqFunctions.GetAllMessages(QueueNames.Results);
				// Works on a snapshot, so results arriving during the pass wait for the next one.
				foreach (Message message in allMessages)
				{
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.LoadXml((string)message.Body);
					XmlNode jobNode = xmlDocument.SelectSingleNode("//Job");
					// A result without Job or Groupname throws here and ends the whole pass,
					// leaving the remaining results for later.
					XmlNode groupnameNode = jobNode.SelectSingleNode("Groupname");
					string groupname = groupnameNode.InnerText;
					Message groupMessage = this.FindGroupMessage(groupname);
					// With no group in Scheduled yet, the result stays in Results and is retried
					// on every pass.
					if (groupMessage == null)
					{
						continue;
					}
					XmlNode serviceInfoNode = jobNode.SelectSingleNode("ServiceInfo");
					if (serviceInfoNode != null)
					{
						XmlNode endNode = serviceInfoNode.SelectSingleNode("End");
						if (endNode != null)
						{
							// End is stamped when the result is merged, not when the service
							// finished. A result without ServiceInfo/End is never merged and stays
							// in Results.
							endNode.InnerText = DateTime.UtcNow.ToString("s", DateTimeFormatInfo.InvariantInfo);
							if (this.AddJobToMessage(groupMessage, jobNode))
							{
								// The result is removed only after the group copy was rewritten,
								// so a failed merge leaves it to be retried.
								this.msmqFunctions.RecieveMessageByID(QueueNames.Results, message.Id);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "SetResultsToGroup";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
		}
		private bool AddJobToMessage(Message groupMessage, XmlNode jobNode)
		{
			bool result = false;
			try
			{
				string id = groupMessage.Id;
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.LoadXml((string)groupMessage.Body);
				XmlNode jobsNode = xmlDocument.SelectSingleNode("//Jobs");
				// Only the element name and inner XML are copied, so attributes on the Job element
				// itself are dropped.
				XmlNode newJobNode = xmlDocument.CreateElement(jobNode.Name);
				newJobNode.InnerXml = jobNode.InnerXml;
				jobsNode.AppendChild(newJobNode);
				// IncreaseCounters searches with // paths, which start at the document root, so
				// passing the first child still finds counters anywhere in the group.
				this.IncreaseCounters(xmlDocument.DocumentElement.FirstChild, newJobNode);
				// The updated group is written as a new message before the old one is removed by
				// its Id, so the group is never missing from Scheduled; each merge gives the group
				// a new message Id.
				this.msmqFunctions.WriteMessage(QueueNames.Scheduled, 0, xmlDocument.OuterXml);
				this.msmqFunctions.RecieveMessageByID(QueueNames.Scheduled, id);
				result = true;
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "AddJobToMessage";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
			return result;
		}
		private void IncreaseCounters(XmlNode documentNode, XmlNode jobNode)
		{
			try
			{
				bool succeeded = false;
				XmlNode messageNode = jobNode.SelectSingleNode(".//Result/DBPublishResult/Message");
				if (messageNode != null)
				{
					// Case-insensitive match against "success"; any other text, or a missing
					// Message element, counts as failed.
					succeeded = (string.Compare(messageNode.InnerText, "success", true) == 0);
				}
				string serviceType = string.Empty;
				XmlNode serviceTypeNode = jobNode.SelectSingleNode(".//Params/Param[@Type='ServiceType']/@Value");
				if (serviceTypeNode != null)
				{
					serviceType = ((!string.IsNullOrEmpty(serviceTypeNode.InnerText)) ? serviceTypeNode.InnerText : "Service type undefined");
				}
				string jobId = string.Empty;
				XmlNode jobIdNode = jobNode.SelectSingleNode(".//JobID");
				if (jobIdNode != null)
				{
					jobId = jobIdNode.InnerXml;
				}
				Logger.WriteCatchToFile($"JobId: {jobId} service type {serviceType} {((!succeeded) ? "Failed" : "Success")}");
				XmlNode counterNode;
				if (succeeded)
				{
					counterNode = documentNode.SelectSingleNode("//SucceededMsgs");
				}
				else
				{
					counterNode = documentNode.SelectSingleNode("//FailedMsgs");
				}
				if (counterNode != null)
				{
					// Parses in base 10 and increments, e.g. "3" becomes "4". Non-numeric text
					// throws, is logged and leaves the counter unchanged.
					int count = Convert.ToInt32(counterNode.InnerText, 10) + 1;
					counterNode.InnerText = $"{count}";
				}
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "SetResultsToGroup";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
		}
		/// <summary>
		/// Returns the first Scheduled group whose General/Groupname equals the name, using a
		/// culture-sensitive comparison. A group without that element throws, and the search then
		/// returns null even if a later group matches.
		/// </summary>
		private Message FindGroupMessage(string groupname)
		{
			Message result = null;
			try
			{
				Message[] allMessages = this.msmqFunctions.GetAllMessages(QueueNames.Scheduled);
				foreach (Message message in allMessages)
				{
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.LoadXml((string)message.Body);
					XmlNode groupnameNode = xmlDocument.SelectSingleNode("//General/Groupname");
					string name = groupnameNode.InnerText;
					if (name.CompareTo(groupname) != 0)
					{
						continue;
					}
					result = message;
					break;
				}
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "SetResultsToGroup";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
			return result;
		}
	}
	/// <summary>
	/// Moves due groups from Schedule into per-service queues and Scheduled; it runs on its own
	/// thread started by DashBoardServer.
	/// </summary>
	internal class Scheduled
	{
		private readonly MSMQFunctions msmqFunctions = new MSMQFunctions();
		private bool running = true;
		public void Distribute()
		{
			try
			{
				// The three queues this worker reads or writes are created before the
				// once-per-second polling begins.
				this.msmqFunctions.CreateQueue(QueueNames.Schedule, false);
				this.msmqFunctions.CreateQueue(QueueNames.Scheduled, false);
				this.msmqFunctions.CreateQueue(QueueNames.SendJobs, false);
				while (this.running)
				{
					this.HandleMessages();
					Thread.Sleep(TimeSpan.FromSeconds(1.0));
				}
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "Distribute";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
		}
		public void StopRunning()
		{
			this.running = false;
		}
		private void HandleMessages()
		{
			try
			{
				Message[] allMessages = this.msmqFunctions.GetAllMessages(QueueNames.Schedule);
				foreach (Message message in allMessages)
				{
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.LoadXml((string)message.Body);
					XmlNode startNode = xmlDocument.SelectSingleNode("//Schedule/Start");
					DateTime now = DateTime.UtcNow;
					DateTime startTime = DateTime.UtcNow;
					Converter converter = new Converter();
					if (startNode != null)
					{
						startTime = converter.ConvertToUniversalTime(startNode.InnerText);
					}
					// A group is dispatched once its Start, read as UTC, is at or before now;
					// later groups stay for a later pass.
					if (startTime.CompareTo(now) <= 0)
					{
						// Rescheduling first removes the group from Schedule and, for repeating
						// groups, queues the next run. ScheduleGroup then works from this snapshot
						// message, so it still sees the current run's body.
						this.SetNextRuntime(message);
						this.ScheduleGroup(message);
					}
				}
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "HandleMessage";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
		}
		private void ScheduleGroup(Message message)
		{
			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.LoadXml((string)message.Body);
				XmlNode groupnameNode = xmlDocument.SelectSingleNode("//General/Groupname");
				// The UTC time, in sortable "s" format with seconds precision, is appended so each
				// run gets its own group name that results are matched to; two runs in the same
				// second would share a name.
				groupnameNode.InnerText = groupnameNode.InnerText + "_" + DateTime.UtcNow.ToString("s", DateTimeFormatInfo.InvariantInfo);
				XmlNodeList jobNodes = xmlDocument.SelectNodes("//Jobs/Job");
				int jobCount = 0;
				// Copying to a list lets each Job be removed from the document inside the loop.
				foreach (XmlNode jobNode in jobNodes.Cast<XmlNode>().ToList())
				{
					// ScheduleJob catches its own errors, so a job that fails to queue is still
					// removed and counted.
					this.ScheduleJob(jobNode, groupnameNode.InnerText);
					XmlNode parentNode = jobNode.ParentNode;
					if (parentNode != null)
					{
						parentNode.RemoveChild(jobNode);
						jobCount++;
					}
				}
				XmlNode totalMsgsNode = xmlDocument.SelectSingleNode("//General/TotalMsgs");
				// TotalMsgs records how many jobs were handed out, while the stored group keeps an
				// empty Jobs element that ResultHandler refills.
				totalMsgsNode.InnerText = string.Empty + jobCount;
				this.msmqFunctions.WriteMessage(QueueNames.Scheduled, 0, xmlDocument.OuterXml);
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "ScheduleGroup";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
		}
		private void SetNextRuntime(Message message)
		{
			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.LoadXml((string)message.Body);
				XmlNode startNode = xmlDocument.SelectSingleNode("//Schedule/Start");
				Converter converter = new Converter();
				bool reschedule = false;
				if (startNode != null)
				{
					DateTime startDate = converter.ConvertToUniversalTime(startNode.InnerText);
					XmlNode intervalNode = xmlDocument.SelectSingleNode("//Schedule/Interval");
					if (intervalNode != null)
					{
						DateTime nextRun;
						if (this.CalculateNextRuntime(startDate, intervalNode, out nextRun))
						{
							// Start is overwritten with the next run in sortable UTC format.
							startNode.InnerXml = nextRun.ToString("s", DateTimeFormatInfo.InvariantInfo);
							bool pastEnd = false;
							XmlNode endNode = xmlDocument.SelectSingleNode("//Schedule/End");
							if (endNode != null)
							{
								DateTime endDate = converter.ConvertToUniversalTime(endNode.InnerText);
								// An End equal to DateTime.MinValue means no end. Unparseable End
								// text becomes the current time, which is before nextRun, so it
								// ends the repetition.
								pastEnd = endDate.CompareTo(DateTime.MinValue) != 0 && endDate.CompareTo(nextRun) < 0;
							}
							reschedule = !pastEnd;
						}
					}
				}
				// The due message always leaves Schedule and returns only as a rewritten copy. A
				// group with no Start or Interval, or whose interval totals zero, therefore runs
				// once.
				this.msmqFunctions.RecieveMessageByID(QueueNames.Schedule, message.Id);
				if (reschedule)
				{
					this.msmqFunctions.WriteMessage(QueueNames.Schedule, 0, xmlDocument.DocumentElement.OuterXml);
				}
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "SetNextRuntime";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
		}
		private void ScheduleJob(XmlNode jobNode, string groupname)
		{
			try
			{
				// A job without Groupname or ServiceInfo throws before sending and is dropped from
				// the run, though ScheduleGroup still counts it.
				XmlNode groupnameNode = jobNode.SelectSingleNode("Groupname");
				groupnameNode.InnerText = groupname;
				string serviceType = this.GetServiceType(jobNode);
				int priority = this.GetPriority(jobNode);
				XmlNode serviceInfoNode = jobNode.SelectSingleNode("ServiceInfo");
				// Resets ServiceInfo to a blank Name, the current UTC Start, and an empty End that
				// ResultHandler fills when the result arrives.
				serviceInfoNode.InnerXml = $"<Name></Name><Start>{DateTime.UtcNow.ToString("s", DateTimeFormatInfo.InvariantInfo)}</Start><End></End>";
				// The job's service type names the queue, created on demand, that processing
				// services poll with HasJob and ReceiveJob.
				this.msmqFunctions.CreateQueue(serviceType, false);
				this.msmqFunctions.WriteMessage(serviceType, priority, jobNode.OuterXml);
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "ScheduleGroup";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
		}
		private string GetServiceType(XmlNode jobNode)
		{
			string result = string.Empty;
			try
			{
				XmlNode valueNode = jobNode.SelectSingleNode("Params/Param[@Type='ServiceType']/@Value");
				if (valueNode != null)
				{
					result = valueNode.InnerText;
				}
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "GetServiceType";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
			return result;
		}
		private int GetPriority(XmlNode jobNode)
		{
			int result = 0;
			try
			{
				XmlNode valueNode = jobNode.SelectSingleNode("Params/Param[@Type='Priority']/@Value");
				if (valueNode != null)
				{
					// valueNode is the attribute, whose first child holds its text; non-numeric
					// text is logged and gives priority 0.
					result = Convert.ToInt32(valueNode.FirstChild.Value);
				}
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "GetPriority";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
			return result;
		}
		/// <summary>
		/// Steps forward from the last start by the whole interval until the result is after now.
		/// For example, start 10:00 with Hour=1 and now 12:30 steps through 11:00 and 12:00 and
		/// returns 13:00; missed runs are skipped, not replayed.
		/// </summary>
		private bool CalculateNextRuntime(DateTime startDate, XmlNode intervalNode, out DateTime nextRun)
		{
			bool result = false;
			nextRun = DateTime.MinValue;
			try
			{
				do
				{
					// All five attributes are required; a missing one throws, is logged and
					// returns false.
					int years = Convert.ToInt32(intervalNode.Attributes["Year"].Value);
					int months = Convert.ToInt32(intervalNode.Attributes["Month"].Value);
					int days = Convert.ToInt32(intervalNode.Attributes["Day"].Value);
					int hours = Convert.ToInt32(intervalNode.Attributes["Hour"].Value);
					int minutes = Convert.ToInt32(intervalNode.Attributes["Minute"].Value);
					// A total of zero or less, such as all attributes being 0, returns false and
					// so ends the schedule.
					if (years + months + days + hours + minutes <= 0)
					{
						return false;
					}
					// Units are added largest first; AddMonths clamps to month end, so one month
					// from the 31st lands on the last day of a shorter month.
					startDate = startDate.AddYears(years);
					startDate = startDate.AddMonths(months);
					startDate = startDate.AddDays(days);
					startDate = startDate.AddHours(hours);
					startDate = startDate.AddMinutes(minutes);
				}
				while (startDate.CompareTo(DateTime.UtcNow) <= 0);
				result = true;
				nextRun = startDate;
			}
			catch (Exception ex)
			{
				EventLog eventLog = new EventLog();
				eventLog.Log = "Application";
				eventLog.Source = "CalculateNextRuntime";
				eventLog.WriteEntry(ex.StackTrace);
				eventLog.WriteEntry(ex.Message);
				eventLog.Close();
			}
			return result;
		}
	}
}
