// Stand-in for the framework's System.Messaging and the MSMQ server behind it, which can't be had
// here. A queue is a folder (its path's backslashes read as folder separators, relative to the
// working folder) and a message is one file in it: its priority on the first line, its body after.
// The file name is the message's Id and sorts in queue order: higher priority first, then the order
// sent. Only the members that the dashboard server calls are here.
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Messaging
{
    public enum MessagePriority
    {
        Lowest = 0,
        VeryLow = 1,
        Low = 2,
        Normal = 3,
        AboveNormal = 4,
        High = 5,
        VeryHigh = 6,
        Highest = 7
    }

    public enum MessageQueueAccessRights
    {
        FullControl
    }

    public enum AccessControlEntryType
    {
        Allow
    }

    public class Message
    {
        public Message(object body)
        {
            Body = body;
            Priority = MessagePriority.Normal;
        }

        public object Body { get; set; }

        public string Id { get; internal set; }

        public MessagePriority Priority { get; set; }
    }

    /// <summary>
    /// Bodies are stored as text, so the formatter has nothing to do.
    /// </summary>
    public class XmlMessageFormatter
    {
        public XmlMessageFormatter(Type[] targetTypes)
        {
        }
    }

    /// <summary>
    /// Every stored property is always read.
    /// </summary>
    public class MessagePropertyFilter
    {
        public void SetAll()
        {
        }
    }

    public class MessageQueue
    {
        private const string Extension = ".msg";
        private static readonly object SequenceLock = new object();
        private static long lastSequence;
        private readonly string folder;

        public MessageQueue(string path)
        {
            folder = ToFolder(path);
            MessageReadPropertyFilter = new MessagePropertyFilter();
        }

        public XmlMessageFormatter Formatter { get; set; }

        public MessagePropertyFilter MessageReadPropertyFilter { get; }

        public static bool Exists(string path)
        {
            return Directory.Exists(ToFolder(path));
        }

        public static MessageQueue Create(string path, bool transactional)
        {
            Directory.CreateDirectory(ToFolder(path));
            return new MessageQueue(path);
        }

        /// <summary>
        /// There are no users to grant rights to.
        /// </summary>
        public void SetPermissions(string user, MessageQueueAccessRights rights, AccessControlEntryType entryType)
        {
        }

        /// <summary>
        /// Writes the message under a new Id. It is written aside first and then renamed, so a
        /// reader never sees half a message. Throws when the queue does not exist.
        /// </summary>
        public void Send(object obj)
        {
            Message message = (Message)obj;
            string id = $"{7 - (int)message.Priority}_{NextSequence():D19}_{Guid.NewGuid():N}";
            string temporary = Path.Combine(folder, id + ".tmp");
            File.WriteAllText(temporary, (int)message.Priority + "\n" + message.Body);
            File.Move(temporary, Path.Combine(folder, id + Extension));
            message.Id = id;
        }

        /// <summary>
        /// A snapshot in queue order; a message taken while it is read is left out.
        /// </summary>
        public Message[] GetAllMessages()
        {
            return Directory.GetFiles(folder, "*" + Extension)
                .OrderBy(file => file, StringComparer.Ordinal)
                .Select(file => ReadMessage(file, Path.GetFileNameWithoutExtension(file)))
                .Where(message => message != null)
                .ToArray();
        }

        /// <summary>
        /// Takes the message by renaming it aside, so of two callers only one gets it.
        /// </summary>
        public Message ReceiveById(string id)
        {
            string taken = Path.Combine(folder, id + "." + Guid.NewGuid().ToString("N"));
            try
            {
                File.Move(Path.Combine(folder, id + Extension), taken);
            }
            catch (IOException)
            {
                throw new InvalidOperationException($"Message {id} was not found in the queue.");
            }
            Message message = ReadMessage(taken, id);
            File.Delete(taken);
            return message;
        }

        /// <summary>
        /// Takes the first message, waiting until there is one.
        /// </summary>
        public Message Receive()
        {
            while (true)
            {
                foreach (Message message in GetAllMessages())
                {
                    try
                    {
                        return ReceiveById(message.Id);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// A queue holds no handle between calls, so there is nothing to release.
        /// </summary>
        public void Close()
        {
        }

        private static string ToFolder(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        private static long NextSequence()
        {
            lock (SequenceLock)
            {
                lastSequence = Math.Max(lastSequence + 1, DateTime.UtcNow.Ticks);
                return lastSequence;
            }
        }

        private static Message ReadMessage(string file, string id)
        {
            string text;
            try
            {
                text = File.ReadAllText(file);
            }
            catch (IOException)
            {
                return null;
            }
            int newline = text.IndexOf('\n');
            return new Message(text.Substring(newline + 1))
            {
                Id = id,
                Priority = (MessagePriority)int.Parse(text.Substring(0, newline))
            };
        }
    }
}
