/*
 * Polls the Scheduled message queue for job-group messages whose XML body carries counts, job
 * results and mail settings, and processes each group once its succeeded plus failed counts reach
 * the total. For each finished group it sends a notification mail, writes an indented copy of the
 * message to the log folder, adds the group's jobs to a shared Statistics.Xml file, and copies the
 * message to the FailedJobs queue when failures are present. Only after all of that does it
 * receive the message from Scheduled by its Id. Every step catches and logs its own exceptions, so
 * one failing step does not stop the later ones for the same message. StartLogging blocks in the
 * polling loop until StopRunning clears the shared flag.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Threading;
using System.Messaging;
using System.Configuration;
using System.Net.Mail;
using Sitecore.PrintStudio.Logger;

namespace Sitecore.PrintStudio.DashBoardServer
{
	internal class TaskLogger
	{
		/// <summary>
		/// Read once when the type initializes; a missing key leaves the field null, which makes
		/// the file writes fail inside their own catch blocks.
		/// </summary>
		static readonly string LogFolder = ConfigurationManager.AppSettings["PrintStudio.DBServer.LogFolder"];
		/// <summary>
		/// Host name passed to SmtpClient when each notification is sent.
		/// </summary>
		static readonly string Smtpclient = ConfigurationManager.AppSettings["PrintStudio.DBServer.SMTPClient"];
		static readonly string Emailfromaddress = ConfigurationManager.AppSettings["PrintStudio.DBServer.FromEmailAddress"];

		/// <summary>
		/// Shared by the polling loop and the failed-message copy, so both use the same queue
		/// helper instance.
		/// </summary>
		readonly MSMQFunctions msmqFunctions = new MSMQFunctions();
		/// <summary>
		/// Cleared by StopRunning; the loop reads it only between passes, so a pass already in
		/// progress always completes.
		/// </summary>
		bool running=true;

		/// <summary>
		/// Blocks the calling thread until StopRunning is called from elsewhere. Both queues are
		/// created before the first poll, because the loop reads Scheduled and HandleFailedMessages
		/// writes to FailedJobs.
		/// </summary>
		public void StartLogging()
		{
			//try to create Scheduled queue
			msmqFunctions.CreateQueue(QueueNames.Scheduled, false);
			//try to failedjobs queue
			msmqFunctions.CreateQueue(QueueNames.FailedJobs, false);

			while(running)
			{
				//This function wil get all messages from the
				//scheduled queue, check if they are finished
				//and log the result to the logfolder
				LogMessages();
			
				// Pauses 10 milliseconds between full passes over the queue.
				Thread.Sleep(10);
			}
		}

		public void StopRunning()
		{
			running=false;
		}

		/// <summary>
		/// Both Logging/ResponseType and Logging/Email must exist or no mail is sent; the exception
		/// is logged here and the caller continues with the remaining steps.
		/// </summary>
		static void HandleResponse(Message message)
		{
			try
			{
				XmlDocument msgDoc = new XmlDocument();
				msgDoc.LoadXml((string) message.Body);

				XmlNode responseTypeNode=msgDoc.SelectSingleNode("//Logging/ResponseType");
				if(responseTypeNode==null)
                    throw new Exception("XmlNode ResponseType == null");

				//Get the notification field of the current responsenode
				XmlNode emailNode=msgDoc.SelectSingleNode("//Logging/Email");
                if (emailNode == null)
                    throw new Exception("XmlNode Email == null");

				EmailNotification(emailNode);
			}
			catch(Exception ex)
			{
                FileLogger.Logger.WriteCatchToFile("HandleResponse", ex, LoggingMessageType.Error);
			}
		}

        /// <summary>
        /// Builds the mail in order: sender, To, Subject (optional), body, CC and BCC, then sends
        /// it. The body is set before CC and BCC, so a missing CC or BCC element throws after the
        /// body is built and no mail goes out. The failure is logged here.
        /// </summary>
        static void EmailNotification(XmlNode emailNode)
		{
			try
			{
                // A null or malformed configured sender address throws at this point, which also
                // means no mail is sent.
                MailAddress fromaddress = new MailAddress(Emailfromaddress);
                MailMessage msg = new MailMessage();
                msg.From = fromaddress;

				SetMailToAddress(emailNode, msg);

				XmlNode subjectNode=emailNode.SelectSingleNode("Subject");
				if(subjectNode != null)
				{
					msg.Subject=subjectNode.InnerText;
				}

				SetMailBody(emailNode, msg);
                SetMailCcAddress(emailNode, msg);
                SetMailBccAddress(emailNode, msg);

				SmtpClient svr = new SmtpClient(Smtpclient);
				svr.Send(msg);
			}
			catch(Exception ex)
			{
                FileLogger.Logger.WriteCatchToFile("EmailNotification", ex, LoggingMessageType.Error);
			}
		}

        static void SetMailToAddress(XmlNode emailnode, MailMessage mailmsg)
		{
			string AddressNodeText=emailnode.SelectSingleNode("Address").InnerText;
			string[] addresses = AddressNodeText.Split(new char[] {';'});
			foreach (string rec in addresses)
			{
				if (rec.Trim() != String.Empty)
				{
					mailmsg.To.Add(rec);
				}
			}
		}

        /// <summary>
        /// Works the same way as SetMailToAddress, except that the CC element is required even when
        /// it is empty.
        /// </summary>
        static void SetMailCcAddress(XmlNode emailnode, MailMessage mailmsg)
		{
			string strText=emailnode.SelectSingleNode("CC").InnerText;
			string[] addresses = strText.Split(new char[] {';'});
			foreach (string rec in addresses)
			{
				if (rec.Trim() != String.Empty)
				{
					mailmsg.CC.Add(rec);
				}
			}
		}
        /// <summary>
        /// Works the same way as SetMailToAddress for BCC; a missing BCC element throws to
        /// EmailNotification.
        /// </summary>
        static void SetMailBccAddress(XmlNode emailnode, MailMessage mailmsg)
		{
			string strText=emailnode.SelectSingleNode("BCC").InnerText;
			string[] addresses = strText.Split(new char[] {';'});
			foreach (string rec in addresses)
			{
				if (rec.Trim() != String.Empty)
				{
					mailmsg.Bcc.Add(rec);
				}
			}
		}

        /// <summary>
        /// The Type element chooses the format: "HTML" in any case gives an HTML body, and any
        /// other value gives plain text. A missing Type element throws into the catch, which then
        /// sets the body to an error report instead.
        /// </summary>
        static void SetMailBody(XmlNode emailnode, MailMessage mailmsg)
		{
			const string CrLf="\n";

			try
			{
				string messageType = emailnode.SelectSingleNode("Type").InnerText;
				if(string.Compare(messageType, "HTML", true) == 0)
				{
					mailmsg.IsBodyHtml=true;
				}
				else
				{
					mailmsg.IsBodyHtml=false;
				}

                string msgtext = mailmsg.IsBodyHtml ? "<html><body style=\"font-family:Arial;font-size:10pt\">" : string.Empty;

				// The path begins with "//", so it searches the whole message document, not only
				// the Email element.
				XmlNodeList nodes=emailnode.SelectNodes("//Jobs/Job");

				foreach (XmlNode jobnode in nodes)
				{
					// Only jobs that have an OutputFile add text to the body; each child element
					// of OutputFile is turned into a line according to its name.
					XmlNode resultnode=jobnode.SelectSingleNode(".//Result/DBPublishResult/PluginInfo/OutputFile");
					if(resultnode!=null)
					{
						foreach(XmlNode subnode in resultnode.ChildNodes)
						{
							if (subnode.Name.CompareTo("ZipLink") == 0)
							{
								// The anchor markup is the same in both formats; plain-text mode
								// only appends a newline after it.
								string linkText=string.Format("<A href=\"{0}\">{1}</A>{2}{2}", subnode.InnerText, "Download zip", "<BR/>");
								msgtext += mailmsg.IsBodyHtml ? linkText : linkText + CrLf;								
							}
							else if (subnode.Name.CompareTo("Link") == 0)
							{
								// The suffix is the text after the last dot, so "report.pdf" gives
								// "Download pdf". A dot at index 0, or no dot at all, gives plain
								// "Download".
								int pos=subnode.InnerText.LastIndexOf(".");
								string suffix=string.Empty;
								if(pos > 0)
								{
									suffix=" " + subnode.InnerText.Substring(pos+1);
								}

								string linkText=string.Format("<A href=\"{0}\">{1}</A>{2}{2}", subnode.InnerText, "Download" + suffix, "<BR/>");
								msgtext += mailmsg.IsBodyHtml ? linkText :  linkText + CrLf;								
							}
							else
							{
								if (mailmsg.IsBodyHtml)
								{
									// Raw HTML can come from three shapes: a CDATA node itself, an
									// element whose first child is CDATA (unwrapped to its raw
									// data), or any other element, whose inner markup is copied as
									// it stands.
									if (subnode.NodeType == XmlNodeType.CDATA)
									{
										msgtext+=subnode.InnerText;
									}

									else if (subnode.HasChildNodes 
										&& subnode.ChildNodes[0].NodeType == XmlNodeType.CDATA)
									{
										msgtext += ((XmlCDataSection)subnode.ChildNodes[0]).Data;
									}
									else
									{
										msgtext+=subnode.InnerXml;
									}
								}
								else
								{
									// In plain-text mode only the text content is kept, one item
									// per line.
									msgtext+= subnode.InnerText + CrLf;
								}
							}
						}
					}
				}

				msgtext+= mailmsg.IsBodyHtml ? "</body></html>" : String.Empty;

				mailmsg.Body =msgtext;

			}
			catch(Exception ex)
			{
                FileLogger.Logger.WriteCatchToFile("SetMailBody", ex, LoggingMessageType.Error);
				// Replaces any partial body with the error message, stack trace and inner
				// exception, so the mail is still sent and carries the failure details.
				mailmsg.Body="<html><body><p>" + ex.Message + "<br/>" + ex.StackTrace +"<br/>"+ex.InnerException+ "</p></body></html>";
			}
		}

        /// <summary>
        /// Re-serializes the XML string with three-character indentation into an in-memory buffer.
        /// The input must be well-formed XML or LoadXml throws to the caller.
        /// </summary>
        static string OutputXmlLayout(string strSource)
		{
			StringBuilder sb_buff = new StringBuilder(); 
			using(StringWriter tw = new StringWriter(sb_buff))
			{
				XmlTextWriter xmlw = new XmlTextWriter(tw);
				xmlw.Indentation = 3;
				xmlw.Formatting = Formatting.Indented;

				XmlDocument TextXml=new XmlDocument();
				TextXml.LoadXml(strSource);
				TextXml.Save(xmlw);
				xmlw.Flush();
				xmlw.Close();
			}

			return sb_buff.ToString();
		}

        /// <summary>
        /// Strips every character from the set, removing one occurrence at a time until none are
        /// left, so "Sub:EN 01/02" becomes "SubEN 0102". Other characters pass through unchanged.
        /// </summary>
        static string RemoveInvalidChars(string filename)
		{
			char []invalidCharset = {'<', '>', ':', '"', '/', '\\', '|'};

			int posChar = filename.IndexOfAny(invalidCharset);
			while(posChar != -1)
			{
				filename=filename.Remove(posChar,1);
				posChar = filename.IndexOfAny(invalidCharset);
			}
			return filename;
		}

        /// <summary>
        /// Turns a value into an XPath string literal so it can be embedded in attribute
        /// predicates. A value with no single quote gets single quotes, and one with no double
        /// quote gets double quotes. A value with both is split into concat() parts, e.g. a'b"c
        /// becomes concat('a',"'",'b"c'). Null is treated as empty.
        /// </summary>
        static string XPathLiteral(string value)
		{
			if (value == null)
				value = string.Empty;
			if (value.IndexOf('\'') == -1)
				return "'" + value + "'";
			if (value.IndexOf('"') == -1)
				return "\"" + value + "\"";
			return "concat('" + value.Replace("'", "',\"'\",'") + "')";
		}

		/// <summary>
		/// A missing FailedMsgs element counts as a failure and the message is copied. A value of 0
		/// or less skips the copy, and a non-numeric value throws, so nothing is copied and the
		/// error is logged.
		/// </summary>
		void HandleFailedMessages(Message message)
		{
			try
			{
				XmlDocument msgDoc = new XmlDocument();
				msgDoc.LoadXml((string) message.Body);

				XmlNode failedNode=msgDoc.SelectSingleNode("//FailedMsgs");
				bool failures=true;
				if(failedNode != null)
				{
					failures=Convert.ToInt32(failedNode.InnerText) > 0;
				}

				//write failedjobs to a separate queue
				if(failures)
				{
					//copy message to failedjobs queue
					msmqFunctions.WriteMessage(QueueNames.FailedJobs, 0, msgDoc.DocumentElement.OuterXml);
				}
			}
			catch(Exception ex)
			{
                FileLogger.Logger.WriteCatchToFile("HandleFailedMessages", ex, LoggingMessageType.Error);
			}
		}

		/// <summary>
		/// Handles every message in Scheduled in one pass. For each finished group the steps run in
		/// a fixed order, and the message is received by Id only after all of them. An unfinished
		/// group stays in the queue and is checked again on the next pass.
		/// </summary>
		void LogMessages()
		{
			try
			{
				//Get all messages of the Scheduled queue
				Message[] msgs=msmqFunctions.GetAllMessages(QueueNames.Scheduled);				
				foreach (Message msg in msgs)
				{
					// Any message that cannot be parsed reports false here, so it is never
					// processed and stays in the queue.
					if(CheckGroupFinished(msg)) 
					{
						HandleResponse(msg);
						WriteMessageToFile(msg);
						UpdateStatistics(msg);

						HandleFailedMessages(msg);

						msmqFunctions.RecieveMessageByID(QueueNames.Scheduled, msg.Id);
					}
				} 
			}
			catch 
			{
				//Ignore all execptions
				//The message can't be parsed correctly.
				//don't log this error, because it will cause
				//an endless loop
			}
		}

		/// <summary>
		/// Returns true when the succeeded plus failed counts reach the total; for example,
		/// TotalMsgs 5, SucceededMsgs 3 and FailedMsgs 2 give 5 &gt;= 5, so the group is finished.
		/// A missing count element or a non-numeric count is logged and gives false.
		/// </summary>
		bool CheckGroupFinished(Message msg)
		{
			bool finished=false;
			try
			{
				XmlDocument msgDoc = new XmlDocument();
				msgDoc.LoadXml((string) msg.Body);

				int totalmsgs=Convert.ToInt32(msgDoc.SelectSingleNode("//TotalMsgs").InnerText, 10);
				int succeededMsgs=Convert.ToInt32(msgDoc.SelectSingleNode("//SucceededMsgs").InnerText, 10);
				int failedMsgs=Convert.ToInt32(msgDoc.SelectSingleNode("//FailedMsgs").InnerText, 10);
				if(succeededMsgs+failedMsgs >= totalmsgs)
				{
					finished=true;
				}
			}
			catch(Exception ex)
			{
                FileLogger.Logger.WriteCatchToFile("CheckGroupFinished", ex, LoggingMessageType.Error);
			}

			return finished;
		}
        
		/// <summary>
		/// Each call writes to a file named after the group and overwrites any earlier file with
		/// that name. The content is the indented message, written as UTF-16 (Encoding.Unicode).
		/// </summary>
		void WriteMessageToFile(Message msg)
		{
			try
			{
				XmlDocument msgDoc = new XmlDocument();
				msgDoc.LoadXml((string) msg.Body);
				//Groupname is unique for each deployment
				//if a publication is deployed to multiple destinations
				//a group message for each servername will be created
				//group message will be subscriber, language, date and time
				string fullpath=RemoveInvalidChars(msgDoc.SelectSingleNode("//Groupname").InnerText)+".xml";
				//Make sure the path ends with a backslash
				if(LogFolder.LastIndexOf("\\") != LogFolder.Length-1)
					fullpath=LogFolder + "\\" + fullpath;
				else				
					fullpath=LogFolder + fullpath;

				string result=OutputXmlLayout(msgDoc.OuterXml);
				using(StreamWriter sw = new StreamWriter(fullpath, false, System.Text.Encoding.Unicode))
				{
					sw.Write(result);
				}
			}
			catch(Exception ex)
			{
                FileLogger.Logger.WriteCatchToFile("WriteMessageToFile", ex, LoggingMessageType.Error);
			}
		}

		/// <summary>
		/// Loads Statistics.Xml, creating it with an empty Statistics root if it is absent. It then
		/// adds every job in the message to the plugin, service, user and queue totals, and saves
		/// the file once at the end. If Username or Company is missing the method throws before
		/// anything is saved, so the file keeps only its newly created root.
		/// </summary>
		void UpdateStatistics(Message message)
		{
			try
			{
				//Make sure the path ends with a folder separator
				string filename="Statistics.Xml";
				if(LogFolder.LastIndexOf(Path.DirectorySeparatorChar) != LogFolder.Length-1)
				{
					filename=LogFolder + Path.DirectorySeparatorChar + filename;
				}
				else
				{
					filename=LogFolder + filename;
				}

				FileInfo file=new FileInfo(filename);
				if(!file.Exists)
				{
					//create a new file
					XmlWriter w = new XmlTextWriter(filename, Encoding.UTF8);
					w.WriteStartDocument(true); 
					w.WriteStartElement("Statistics");
					w.WriteEndElement();
					w.Close();
				}

				//load the file
				XmlDocument statsDoc=new XmlDocument();
				statsDoc.Load(filename);

				//load message
				XmlDocument msgDoc=new XmlDocument();
				msgDoc.LoadXml((string) message.Body);

				XmlNode uservar=msgDoc.SelectSingleNode("//Userinfo/Username");
				string username=uservar.InnerText;

				XmlNode compNode=msgDoc.SelectSingleNode("//Userinfo/Company");
				string company=compNode.InnerText;

				XmlNodeList nodes=msgDoc.SelectNodes("//Jobs/Job");
				// The four updates are independent; each catches its own errors, so one category
				// failing still lets the others count the job.
				foreach (XmlNode node in nodes)
				{
					UpdatePluginStats(statsDoc, node);
					UpdateServiceStats(statsDoc,node);
					UpdateUsersStats(statsDoc,node,company, username);
					UpdateQueueStats(statsDoc,node);
				}

				//Save the changes

				statsDoc.Save(filename);
			}
			catch(Exception ex)
			{
                FileLogger.Logger.WriteCatchToFile("UpdateStatistics", ex, LoggingMessageType.Error);
			}
		}

		/// <summary>
		/// Groups statistics under Plug-Ins/Plug-In, keyed by the Value of the job's Method
		/// parameter; the parameter is required or the job is not counted here.
		/// </summary>
		void UpdatePluginStats(XmlDocument xmlDoc, XmlNode jobNode )
		{
			try
			{
				XmlNode methodNode=jobNode.SelectSingleNode("Params/Param[@Type='Method']");

				string methodname=methodNode.Attributes["Value"].Value;

				XmlNode stats = xmlDoc.SelectSingleNode("//Statistics");
				if (stats == null)
					return;

				XmlNode plugins = stats.SelectSingleNode("Plug-Ins");

				if (plugins == null)
				{
					XmlElement el_plugins = xmlDoc.CreateElement("Plug-Ins");

					plugins = stats.AppendChild(el_plugins);
					if (plugins == null)
						return;
				}

				// XPathLiteral keeps a name that contains quotes from breaking the predicate, so
				// an existing Plug-In is found instead of a duplicate being added.
				string str_xpath=String.Format("Plug-In[@Method={0}]", XPathLiteral(methodname));
				XmlNode plugin=plugins.SelectSingleNode(str_xpath);

				if (plugin == null)
				{
					XmlElement el_plugin = xmlDoc.CreateElement("Plug-In");

					XmlAttribute attr = xmlDoc.CreateAttribute("Method");
					attr.InnerText = methodname;

					el_plugin.Attributes.Append(attr);				

					plugin = plugins.AppendChild(el_plugin);
					if (plugin == null)
						return;
				}

				// The missing counter elements must exist before updating, because
				// UpdateStatisticsElements reads them without null checks.
				CreateStatisticsElements(plugin);
				UpdateStatisticsElements(plugin, jobNode);
			}
			catch(Exception ex)
			{
                FileLogger.Logger.WriteCatchToFile("UpdatePluginStats", ex, LoggingMessageType.Error);
			}
		}

		/// <summary>
		/// Groups statistics under Services/Service, keyed by the first ServiceInfo/Name found
		/// anywhere below the job.
		/// </summary>
		void UpdateServiceStats(XmlDocument xmlDoc, XmlNode jobNode )
		{
			try
			{
				string servicename=jobNode.SelectSingleNode(".//ServiceInfo/Name").InnerText;
				XmlNode stats = xmlDoc.SelectSingleNode("//Statistics");
				if (stats == null)
					return;

				XmlNode services = stats.SelectSingleNode("Services");

				if (services == null)
				{
					XmlElement el_services = xmlDoc.CreateElement("Services");

					services = stats.AppendChild(el_services);
					if (services == null)
						return;
				}

				string str_xpath=String.Format("Service[@Name={0}]", XPathLiteral(servicename));
				XmlNode service=services.SelectSingleNode(str_xpath);

				if (service == null)
				{
					XmlElement el_service = xmlDoc.CreateElement("Service");

					XmlAttribute attr = xmlDoc.CreateAttribute("Name");
					attr.InnerText = servicename;

					el_service.Attributes.Append(attr);				

					service = services.AppendChild(el_service);
					if (service == null)
						return;
				}

				CreateStatisticsElements(service);
				UpdateStatisticsElements(service, jobNode);

			}
			catch(Exception ex)
			{
                FileLogger.Logger.WriteCatchToFile("UpdateServiceStats", ex, LoggingMessageType.Error);
			}
		}

		/// <summary>
		/// Builds a two-level tree, Companys/Company/Users/User. The same user name under two
		/// companies is counted as two separate users.
		/// </summary>
		void UpdateUsersStats(XmlDocument xmlDoc, XmlNode jobNode, string company, string username)
		{
			try
			{
				XmlNode stats = xmlDoc.SelectSingleNode("//Statistics");
				if (stats == null)
					return;

				XmlNode companies = stats.SelectSingleNode("Companys");
				if (companies == null)
				{
					XmlElement el_companies = xmlDoc.CreateElement("Companys");

					companies = stats.AppendChild(el_companies);
					if (companies == null)
						return;
				}

				string str_xpath=String.Format("Company[@Name={0}]", XPathLiteral(company));
				XmlNode company_node=companies.SelectSingleNode(str_xpath);
				if (company_node == null)
				{
					XmlElement el_company = xmlDoc.CreateElement("Company");

					XmlAttribute attr = xmlDoc.CreateAttribute("Name");
					attr.InnerText = company;
					el_company.Attributes.Append(attr);				

					company_node = companies.AppendChild(el_company);
					if (company_node == null)
						return;
				}

				XmlNode users = company_node.SelectSingleNode("Users");

				if (users == null)
				{
					XmlElement el_users = xmlDoc.CreateElement("Users");

					users = company_node.AppendChild(el_users);
					if (users == null)
						return;
				}

				str_xpath=String.Format("User[@Name={0}]", XPathLiteral(username));
				XmlNode user=users.SelectSingleNode(str_xpath);

				if (user == null)
				{
					XmlElement el_user = xmlDoc.CreateElement("User");

					XmlAttribute attr = xmlDoc.CreateAttribute("Name");
					attr.InnerText = username;

					el_user.Attributes.Append(attr);				


					user = users.AppendChild(el_user);
					if (user == null)
						return;
				}

				CreateStatisticsElements(user);
				UpdateStatisticsElements(user, jobNode);
			}
			catch(Exception ex)
			{
				FileLogger.Logger.WriteCatchToFile("UpdateUserStats", ex, LoggingMessageType.Error);
			}
		}

		/// <summary>
		/// Counts the job and adds the plugin run time taken from PluginStart and PluginEnd; if
		/// either is missing the duration is zero. The job is counted as succeeded only when
		/// Message equals "success" in any case, and counts as failed otherwise, including when
		/// Message is missing.
		/// </summary>
		void UpdateStatisticsElements(XmlNode parentNode, XmlNode jobNode)
		{
			Converter converter=new Converter();
			try
			{
				bool res = false;

				XmlNode resultNode=jobNode.SelectSingleNode(".//Result/DBPublishResult/Message");
				if (resultNode != null)
				{
					res=(string.Compare(resultNode.InnerText, "success", true) == 0);
				}

				XmlNode pluginStartNode=jobNode.SelectSingleNode(".//Result/DBPublishResult/PluginInfo/PluginStart");
				XmlNode pluginEndNode=jobNode.SelectSingleNode(".//Result/DBPublishResult/PluginInfo/PluginEnd");

				TimeSpan timespan=new TimeSpan(0);
				if((pluginStartNode != null) && (pluginEndNode != null))
				{
					DateTime starttime=converter.ConvertToUniversalTime(pluginStartNode.InnerText);
					DateTime endtime=converter.ConvertToUniversalTime(pluginEndNode.InnerText);
					timespan=endtime.Subtract(starttime);
				}

				XmlNode jobCountNode=parentNode.SelectSingleNode("JobCount");
				// JobCount is always incremented, so it equals NrSucceeded plus NrFailed as long
				// as every update completes.
				int iNrOfJobs=Convert.ToInt32(jobCountNode.InnerText) + 1;
				jobCountNode.InnerText=iNrOfJobs.ToString();

				if (res)
				{
					XmlNode succeededNode=parentNode.SelectSingleNode("NrSucceeded");
					int NrSucceeded= Convert.ToInt32(succeededNode.InnerText) + 1;
					succeededNode.InnerText=NrSucceeded.ToString();
				}
				else
				{
					XmlNode failedNode=parentNode.SelectSingleNode("NrFailed");
					int NrFailed= Convert.ToInt32(failedNode.InnerText) + 1;
					failedNode.InnerText=NrFailed.ToString();
				}


				//Calculate total time
				XmlNode totalNode=parentNode.SelectSingleNode("TotalTime");
				XmlNode minTotalNode=parentNode.SelectSingleNode("ShortestTime");
				XmlNode maxTotalNode=parentNode.SelectSingleNode("LongestTime");

				TimeSpan totaltime=TimeSpan.Parse(totalNode.InnerText);
				TimeSpan mintotaltime=TimeSpan.Parse(minTotalNode.InnerText);
				TimeSpan maxtotaltime=TimeSpan.Parse(maxTotalNode.InnerText);

				// Adds the duration to the running total; for example, a total of 00:01:00 plus a
				// job of 00:00:30 is stored as 00:01:30.
				totaltime=totaltime.Add(timespan);
				totalNode.InnerText=totaltime.ToString();



				// A zero ShortestTime means no time has been recorded yet. The first duration
				// replaces it, and later only smaller non-zero durations do: 00:00:00, then 5s
				// gives 00:00:05, 3s gives 00:00:03, and 0s leaves it at 00:00:03.
				if (mintotaltime.CompareTo(new TimeSpan(0)) == 0)
				{
					minTotalNode.InnerText=timespan.ToString();
				}
				else if (timespan.CompareTo(mintotaltime) < 0 && timespan.CompareTo(new TimeSpan(0)) != 0)
				{
					minTotalNode.InnerText=timespan.ToString();
				}

				// LongestTime changes only on a strictly larger duration; a tie leaves it as it
				// is.
				if (timespan.CompareTo(maxtotaltime) > 0)
				{
					maxTotalNode.InnerText=timespan.ToString();
				}
			}
			catch(Exception ex)
			{
                FileLogger.Logger.WriteCatchToFile("UpdateStatisticsElements", ex, LoggingMessageType.Error);
			}
		}

		/// <summary>
		/// Adds only the elements that are missing, with zero values, so existing totals are never
		/// reset. The zero time "00:00:00" is also the unset marker that the shortest-time logic
		/// relies on.
		/// </summary>
		void CreateStatisticsElements(XmlNode parentNode)
		{
			try
			{
				string zeroCounter="0";
				string emptyTime="00:00:00";

				//if the existing plugin node in the statistics file has not all
				//the required elements, we must create them

				XmlDocument doc=parentNode.OwnerDocument;

				XmlNode jobCount=parentNode.SelectSingleNode("JobCount");
				if (jobCount == null)
				{
					XmlElement el_jobCount=doc.CreateElement("JobCount");
					el_jobCount.InnerText=zeroCounter;
					parentNode.AppendChild(el_jobCount);
				}

				XmlNode nrSucceeded=parentNode.SelectSingleNode("NrSucceeded");
				if (nrSucceeded == null)
				{
					XmlElement el_nrSucceeded=doc.CreateElement("NrSucceeded");
					el_nrSucceeded.InnerText=zeroCounter;
					parentNode.AppendChild(el_nrSucceeded);
				}

				XmlNode nrFailedd=parentNode.SelectSingleNode("NrFailed");
				if (nrFailedd == null)
				{
					XmlElement el_nrFailed=doc.CreateElement("NrFailed");
					el_nrFailed.InnerText=zeroCounter;
					parentNode.AppendChild(el_nrFailed);
				}

				XmlNode totalTime=parentNode.SelectSingleNode("TotalTime");
				if (totalTime == null)
				{
					XmlElement el_totalTime=doc.CreateElement("TotalTime");
					el_totalTime.InnerText=emptyTime;
					parentNode.AppendChild(el_totalTime);
				}

				XmlNode minTotalTime=parentNode.SelectSingleNode("ShortestTime");
				if (minTotalTime == null)
				{
					XmlElement el_minTotalTime=doc.CreateElement("ShortestTime");
					el_minTotalTime.InnerText=emptyTime;
					parentNode.AppendChild(el_minTotalTime);
				}

				XmlNode maxTotalTime=parentNode.SelectSingleNode("LongestTime");
				if (maxTotalTime == null)
				{
					XmlElement el_maxTotalTime=doc.CreateElement("LongestTime");
					el_maxTotalTime.InnerText=emptyTime;
					parentNode.AppendChild(el_maxTotalTime);
				}
			}
			catch(Exception ex)
			{
                FileLogger.Logger.WriteCatchToFile("CreateStatisticsElements", ex, LoggingMessageType.Error);
			}
		}

		/// <summary>
		/// Groups statistics under Queues/Queue, keyed by the Value of the job's ServiceType
		/// parameter. The parameter is required or the job is not counted here.
		/// </summary>
		void UpdateQueueStats(XmlDocument xmlDoc, XmlNode jobNode )
		{
			try
			{
				XmlNode serviceNode=jobNode.SelectSingleNode("Params/Param[@Type='ServiceType']");

				string servicename=serviceNode.Attributes["Value"].InnerText;

				XmlNode stats = xmlDoc.SelectSingleNode("//Statistics");
				if (stats == null)
					return;

				XmlNode queues = stats.SelectSingleNode("Queues");

				if (queues == null)
				{
					XmlElement el_queues = xmlDoc.CreateElement("Queues");

					queues = stats.AppendChild(el_queues);
					if (queues == null)
						return;
				}

				string str_xpath=String.Format("Queue[@Name={0}]", XPathLiteral(servicename));
				XmlNode queue=queues.SelectSingleNode(str_xpath);

				if (queue == null)
				{
					XmlElement el_queue = xmlDoc.CreateElement("Queue");

					XmlAttribute attr = xmlDoc.CreateAttribute("Name");
					attr.InnerText = servicename;

					el_queue.Attributes.Append(attr);				

					queue = queues.AppendChild(el_queue);
					if (queue == null)
						return;				}

				CreateStatisticsElements(queue);
				UpdateQueueElements(queue, jobNode);
			}
			catch(Exception ex)
			{
                FileLogger.Logger.WriteCatchToFile("UpdateQueueStats", ex, LoggingMessageType.Error);
			}
		}
		/// <summary>
		/// Works like UpdateStatisticsElements, except the duration comes from the ServiceInfo
		/// Start and End values directly under the job. These are parsed with Convert.ToDateTime
		/// using the current culture, and a missing or unparsable value throws, so the job is not
		/// counted for its queue.
		/// </summary>
		void UpdateQueueElements(XmlNode queueNode, XmlNode jobNode)
		{
			try
			{
				XmlNode serviceinfo=jobNode.SelectSingleNode("ServiceInfo");
				DateTime starttime=Convert.ToDateTime(serviceinfo.SelectSingleNode("Start").InnerText);
				DateTime endtime=Convert.ToDateTime(serviceinfo.SelectSingleNode("End").InnerText);

				TimeSpan timespan=endtime.Subtract(starttime);

				bool res = false;

				XmlNode resultNode=jobNode.SelectSingleNode(".//Result/DBPublishResult/Message");
				if (resultNode != null)
				{
					res=(string.Compare(resultNode.InnerText, "success", true) == 0);
				}

				XmlNode jobCountNode=queueNode.SelectSingleNode("JobCount");
				int iNrOfJobs=Convert.ToInt32(jobCountNode.InnerText) + 1;
				jobCountNode.InnerText=iNrOfJobs.ToString();

				if (res)
				{
					XmlNode succeededNode=queueNode.SelectSingleNode("NrSucceeded");
					int NrSucceeded= Convert.ToInt32(succeededNode.InnerText) + 1;
					succeededNode.InnerText=NrSucceeded.ToString();
				}
				else
				{
					XmlNode failedNode=queueNode.SelectSingleNode("NrFailed");
					int NrFailed= Convert.ToInt32(failedNode.InnerText) + 1;
					failedNode.InnerText=NrFailed.ToString();
				}

				XmlNode totalNode=queueNode.SelectSingleNode("TotalTime");
				XmlNode minTotalNode=queueNode.SelectSingleNode("ShortestTime");
				XmlNode maxTotalNode=queueNode.SelectSingleNode("LongestTime");

				TimeSpan totaltime=TimeSpan.Parse(totalNode.InnerText);
				TimeSpan mintotaltime=TimeSpan.Parse(minTotalNode.InnerText);
				TimeSpan maxtotaltime=TimeSpan.Parse(maxTotalNode.InnerText);

				totaltime=totaltime.Add(timespan);
				totalNode.InnerText=totaltime.ToString();

				// The same shortest-time rule as in UpdateStatisticsElements: a stored zero is
				// replaced by the next duration, and afterwards only a smaller non-zero value
				// replaces it.
				if (mintotaltime.CompareTo(new TimeSpan(0)) == 0)
				{
					minTotalNode.InnerText=timespan.ToString();
				}
				else if (timespan.CompareTo(mintotaltime) < 0 && timespan.CompareTo(new TimeSpan(0)) != 0)
				{
					minTotalNode.InnerText=timespan.ToString();
				}

				if (timespan.CompareTo(maxtotaltime) > 0)
				{
					maxTotalNode.InnerText=timespan.ToString();
				}
			}
			catch(Exception ex)
			{
                FileLogger.Logger.WriteCatchToFile("UpdateQueueElements", ex, LoggingMessageType.Error);
			}
		}
	}
}
