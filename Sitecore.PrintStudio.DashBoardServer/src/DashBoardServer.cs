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
		internal DateTime ConvertToUniversalTime(string dateTimeString)
		{
			DateTime untouched;
			if (DateTime.TryParse(dateTimeString, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out untouched))
			{
				return untouched;
			}
			if (DateTime.TryParse(dateTimeString, DateTimeFormatInfo.CurrentInfo, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out untouched))
			{
				return untouched;
			}
			return DateTime.UtcNow;
		}
	}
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
	public class DashBoardWebService : IDashBoardWebService
	{
		private readonly string queuespath = ConfigurationManager.AppSettings["PrintStudio.DBServer.QueuesPath"];
		private readonly MSMQFunctions msmqFunctions = new MSMQFunctions();
		public string Send(string xmlString)
		{
			string result = string.Empty;
			string path = this.queuespath + "Schedule";
			try
			{
				this.msmqFunctions.CreateQueue("Schedule", false);
				MessageQueue messageQueue = new MessageQueue(path);
				Message message = new Message(xmlString);
				message.Priority = MessagePriority.Lowest;
				Message message2 = message;
				messageQueue.Send(message2);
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
				Guid guid = Guid.NewGuid();
				XmlNode xmlNode = xmlDocument.SelectSingleNode("//Job");
				if (xmlNode != null)
				{
					XmlNode xmlNode2 = xmlNode.SelectSingleNode("JobID");
					if (xmlNode2 == null)
					{
						XmlElement element = xmlDocument.CreateElement("JobID");
						xmlNode2 = xmlNode.AppendChild(element);
					}
					xmlNode2.InnerText = guid.ToString();
				}
				message.Body = xmlDocument.OuterXml;
				Logger.WriteCatchToFile($"ReceiveJob {guid} service type {serviceType} sent to queue {"SendJobs"}");
				try
				{
					this.SendMessage("SendJobs", message);
				}
				catch
				{
					// Not passed on: the job goes back to its own queue instead of being lost.
					this.SendMessage(serviceType, message);
					throw;
				}
				JobCounters.SetExecutionTime(startTime);
				JobCounters.JobsExecuted.Increment();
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
				Message message = this.PeekMessageByJobID("SendJobs", jobID);
				if (message == null)
				{
					string result2 = $"Message with JobID {jobID} not found in MessageQueue {"SendJobs"}";
					return result2;
				}
				if (this.RecieveMessageByID("SendJobs", message.Id) == null)
				{
					result = "The message dissapeared probably by another service";
					return result;
				}
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.LoadXml((string)message.Body);
				XmlNode xmlNode = xmlDocument.SelectSingleNode("//Result");
				if (xmlNode != null)
				{
					xmlNode.InnerXml = xmlResultString;
				}
				message.Body = xmlDocument.OuterXml;
				try
				{
					this.SendMessage("Results", message);
				}
				catch
				{
					// Not passed on: the job goes back to SendJobs instead of being lost.
					this.SendMessage("SendJobs", message);
					throw;
				}
				result = "Success";
			}
			catch (Exception ex)
			{
				result = ex.Message;
				Logger.WriteCatchToFile("HandleResult: ", ex, LoggingMessageType.None);
			}
			return result;
		}
		private Message RecieveMessageByID(string queuename, string messageID)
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
				Logger.WriteCatchToFile("RecieveMessageByID: ", ex, LoggingMessageType.None);
			}
			return result;
		}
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
				Message[] array = allMessages;
				for (int i = 0; i < array.Length; i++)
				{
					Message message = array[i];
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
				Message[] array = allMessages;
				foreach (Message message in array)
				{
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.LoadXml((string)message.Body);
					XmlNode xmlNode = xmlDocument.SelectSingleNode("//Job");
					if (xmlNode != null)
					{
						XmlNode xmlNode2 = xmlNode.SelectSingleNode("JobID");
						if (xmlNode2 != null && jobID != xmlNode2.InnerText)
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
	public class DashBoardWebServiceManager
	{
		private ServiceHost dashBoardServiceHost;
		public void Start()
		{
			try
			{
				this.dashBoardServiceHost = new ServiceHost(typeof(DashBoardWebService), new Uri[0]);
				this.dashBoardServiceHost.Open();
				Logger.WriteCatchToFile("DashBoardService started.");
			}
			catch (Exception ex)
			{
				Logger.WriteCatchToFile(ex.Message);
				this.dashBoardServiceHost?.Abort();
			}
		}
		public void Stop()
		{
			if (this.dashBoardServiceHost != null)
			{
				this.dashBoardServiceHost.Close();
				this.dashBoardServiceHost = null;
				Logger.WriteCatchToFile("DashBoardService closed.");
			}
		}
	}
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
				Message message2 = new Message(message);
				message2.Priority = (MessagePriority)priority;
				Message message3 = message2;
				messageQueue.Send(message3);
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
	internal class ResultHandler
	{
		private readonly MSMQFunctions msmqFunctions = new MSMQFunctions();
		private bool running = true;
		public void StartLogging()
		{
			try
			{
				this.msmqFunctions.CreateQueue("Results", false);
				this.msmqFunctions.CreateQueue("Scheduled", false);
				while (this.running)
				{
					this.SetResultsToGroup();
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
				Message[] allMessages = this.msmqFunctions.GetAllMessages("Results");
				Message[] array = allMessages;
				foreach (Message message in array)
				{
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.LoadXml((string)message.Body);
					XmlNode xmlNode = xmlDocument.SelectSingleNode("//Job");
					XmlNode xmlNode2 = xmlNode.SelectSingleNode("Groupname");
					string innerText = xmlNode2.InnerText;
					Message message2 = this.FindGroupMessage(innerText);
					if (message2 == null)
					{
						continue;
					}
					XmlNode xmlNode3 = xmlNode.SelectSingleNode("ServiceInfo");
					if (xmlNode3 != null)
					{
						XmlNode xmlNode4 = xmlNode3.SelectSingleNode("End");
						if (xmlNode4 != null)
						{
							xmlNode4.InnerText = $"{DateTime.UtcNow.ToString("s", DateTimeFormatInfo.InvariantInfo)}";
							if (this.AddJobToMessage(message2, xmlNode))
							{
								this.msmqFunctions.RecieveMessageByID("Results", message.Id);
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
				XmlNode xmlNode = xmlDocument.SelectSingleNode("//Jobs");
				XmlNode xmlNode2 = xmlDocument.CreateElement(jobNode.Name);
				xmlNode2.InnerXml = jobNode.InnerXml;
				xmlNode.AppendChild(xmlNode2);
				this.IncreaseCounters(xmlDocument.DocumentElement.FirstChild, xmlNode2);
				this.msmqFunctions.WriteMessage("Scheduled", 0, xmlDocument.OuterXml);
				this.msmqFunctions.RecieveMessageByID("Scheduled", id);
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
				bool flag = false;
				XmlNode xmlNode = jobNode.SelectSingleNode(".//Result/DBPublishResult/Message");
				if (xmlNode != null)
				{
					flag = (string.Compare(xmlNode.InnerText, "success", true) == 0);
				}
				string text = string.Empty;
				XmlNode xmlNode2 = jobNode.SelectSingleNode(".//Params/Param[@Type='ServiceType']/@Value");
				if (xmlNode2 != null)
				{
					text = ((!string.IsNullOrEmpty(xmlNode2.InnerText)) ? xmlNode2.InnerText : "Service type undefined");
				}
				string text2 = string.Empty;
				XmlNode xmlNode3 = jobNode.SelectSingleNode(".//JobID");
				if (xmlNode3 != null)
				{
					text2 = xmlNode3.InnerXml;
				}
				Logger.WriteCatchToFile($"JobId: {text2} service type {text} {((!flag) ? "Failed" : "Success")}");
				XmlNode xmlNode4;
				if (flag)
				{
					xmlNode4 = documentNode.SelectSingleNode("//SucceededMsgs");
				}
				else
				{
					xmlNode4 = documentNode.SelectSingleNode("//FailedMsgs");
				}
				if (xmlNode4 != null)
				{
					int num = Convert.ToInt32(xmlNode4.InnerText, 10) + 1;
					xmlNode4.InnerText = $"{num}";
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
		private Message FindGroupMessage(string groupname)
		{
			Message result = null;
			try
			{
				Message[] allMessages = this.msmqFunctions.GetAllMessages("Scheduled");
				Message[] array = allMessages;
				foreach (Message message in array)
				{
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.LoadXml((string)message.Body);
					XmlNode xmlNode = xmlDocument.SelectSingleNode("//General/Groupname");
					string innerText = xmlNode.InnerText;
					if (innerText.CompareTo(groupname) != 0)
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
	internal class Scheduled
	{
		private readonly MSMQFunctions msmqFunctions = new MSMQFunctions();
		private bool running = true;
		public void Distribute()
		{
			try
			{
				this.msmqFunctions.CreateQueue("Schedule", false);
				this.msmqFunctions.CreateQueue("Scheduled", false);
				this.msmqFunctions.CreateQueue("SendJobs", false);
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
				Message[] allMessages = this.msmqFunctions.GetAllMessages("Schedule");
				Message[] array = allMessages;
				foreach (Message message in array)
				{
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.LoadXml((string)message.Body);
					XmlNode xmlNode = xmlDocument.SelectSingleNode("//Schedule/Start");
					DateTime now = DateTime.UtcNow;
					DateTime dateTime = DateTime.UtcNow;
					Converter converter = new Converter();
					if (xmlNode != null)
					{
						dateTime = converter.ConvertToUniversalTime(xmlNode.InnerText);
					}
					if (dateTime.CompareTo(now) <= 0)
					{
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
				XmlNode xmlNode = xmlDocument.SelectSingleNode("//General/Groupname");
				xmlNode.InnerText = xmlNode.InnerText + "_" + DateTime.UtcNow.ToString("s", DateTimeFormatInfo.InvariantInfo);
				XmlNodeList xmlNodeList = xmlDocument.SelectNodes("//Jobs/Job");
				int num = 0;
				foreach (XmlNode item in xmlNodeList.Cast<XmlNode>().ToList())
				{
					this.ScheduleJob(item, xmlNode.InnerText);
					XmlNode parentNode = item.ParentNode;
					if (parentNode != null)
					{
						parentNode.RemoveChild(item);
						num++;
					}
				}
				XmlNode xmlNode2 = xmlDocument.SelectSingleNode("//General/TotalMsgs");
				xmlNode2.InnerText = string.Empty + num;
				this.msmqFunctions.WriteMessage("Scheduled", 0, xmlDocument.OuterXml);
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
				XmlNode xmlNode = xmlDocument.SelectSingleNode("//Schedule/Start");
				Converter converter = new Converter();
				bool flag = false;
				if (xmlNode != null)
				{
					DateTime startDate = converter.ConvertToUniversalTime(xmlNode.InnerText);
					XmlNode xmlNode2 = xmlDocument.SelectSingleNode("//Schedule/Interval");
					if (xmlNode2 != null)
					{
						DateTime nextRun;
						if (this.CalculateNextRuntime(startDate, xmlNode2, out nextRun))
						{
							xmlNode.InnerXml = nextRun.ToString("s", DateTimeFormatInfo.InvariantInfo);
							bool pastEnd = false;
							XmlNode xmlNode3 = xmlDocument.SelectSingleNode("//Schedule/End");
							if (xmlNode3 != null)
							{
								DateTime dateTime = converter.ConvertToUniversalTime(xmlNode3.InnerText);
								pastEnd = dateTime.CompareTo(DateTime.MinValue) != 0 && dateTime.CompareTo(nextRun) < 0;
							}
							flag = !pastEnd;
						}
					}
				}
				this.msmqFunctions.RecieveMessageByID("Schedule", message.Id);
				if (flag)
				{
					this.msmqFunctions.WriteMessage("Schedule", 0, xmlDocument.DocumentElement.OuterXml);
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
				XmlNode xmlNode = jobNode.SelectSingleNode("Groupname");
				xmlNode.InnerText = groupname;
				string serviceType = this.GetServiceType(jobNode);
				int priority = this.GetPriority(jobNode);
				XmlNode xmlNode2 = jobNode.SelectSingleNode("ServiceInfo");
				xmlNode2.InnerXml = $"<Name></Name><Start>{DateTime.UtcNow.ToString("s", DateTimeFormatInfo.InvariantInfo)}</Start><End></End>";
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
				XmlNode xmlNode = jobNode.SelectSingleNode("Params/Param[@Type='ServiceType']/@Value");
				if (xmlNode != null)
				{
					result = xmlNode.InnerText;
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
				XmlNode xmlNode = jobNode.SelectSingleNode("Params/Param[@Type='Priority']/@Value");
				if (xmlNode != null)
				{
					result = Convert.ToInt32(xmlNode.FirstChild.Value);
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
		private bool CalculateNextRuntime(DateTime startDate, XmlNode intervalNode, out DateTime nextRun)
		{
			bool result = false;
			nextRun = DateTime.MinValue;
			try
			{
				do
				{
					int num = Convert.ToInt32(intervalNode.Attributes["Year"].Value);
					int num2 = Convert.ToInt32(intervalNode.Attributes["Month"].Value);
					int days = Convert.ToInt32(intervalNode.Attributes["Day"].Value);
					int num3 = Convert.ToInt32(intervalNode.Attributes["Hour"].Value);
					int num4 = Convert.ToInt32(intervalNode.Attributes["Minute"].Value);
					if (num + num2 + days + num3 + num4 <= 0)
					{
						return false;
					}
					startDate = startDate.AddYears(num);
					startDate = startDate.AddMonths(num2);
					startDate = startDate.AddDays((double)days);
					startDate = startDate.AddHours((double)num3);
					startDate = startDate.AddMinutes((double)num4);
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
