// Stand-in for the message-queuing server, which can't be had here: each queue is a folder under one
// root on this machine, each message an XML file in it.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace PELDEBEX.ServerCluster.Message.Queue
{
    public class FileMessageQueueFactory : IMessageQueueFactory
    {
        private readonly string _root;

        public FileMessageQueueFactory(string root) { _root = root; }

        /// <summary>
        /// Only the last segment of the address is kept, so addresses with the same final name
        /// share one folder; System.Messaging instead opens the queue the full address names.
        /// </summary>
        public IMessageQueue Get(string address) { return SafeCreate(System.IO.Path.GetFileName(address)); }

        public IMessageQueue SafeCreate(string path) { return new FileMessageQueue(System.IO.Path.Combine(_root, path)); }
    }

    public class FileMessageQueue : IMessageQueue, IXmlMessageFormatter
    {
        private static long _sequence = DateTime.UtcNow.Ticks;

        public FileMessageQueue(string path)
        {
            Path = path;
            Directory.CreateDirectory(path);
        }

        public string Path { get; }
        public DefaultPropertiesToSend DefaultPropertiesToSend { get; } = new DefaultPropertiesToSend();
        public object Formatter { get { return this; } }
        public Type[] TargetTypes { get; set; }
        public event EventHandler<IReceiveCompletedEventArgs> ReceiveCompleted;

        public void Send(object message) { Send(message, null); }

        public void Send(object message, string label)
        {
            string file = System.IO.Path.Combine(Path, Interlocked.Increment(ref _sequence).ToString("D19") + "-" + Guid.NewGuid().ToString("N"));
            // The label is ignored in this stub, while System.Messaging stores it on the sent
            // message.
            using (FileStream stream = File.Create(file + ".tmp")) new XmlSerializer(message.GetType()).Serialize(stream, message);
            File.Move(file + ".tmp", file + ".xml");
        }

        public IAsyncResult BeginReceive()
        {
            Task<string> claim = Task.Factory.StartNew(Claim, TaskCreationOptions.LongRunning);
            claim.ContinueWith(task => ReceiveCompleted?.Invoke(this, new ReceivedMessage { AsyncResult = task }));
            return claim;
        }

        // Renaming takes the oldest file for one receiver alone.
        private string Claim()
        {
            while (true)
            {
                foreach (string file in Directory.GetFiles(Path, "*.xml").OrderBy(name => name, StringComparer.Ordinal))
                {
                    try
                    {
                        File.Move(file, file + ".claimed");
                        return file + ".claimed";
                    }
                    catch (IOException) { }
                }
                Thread.Sleep(50);
            }
        }

        public IMessage EndReceive(IAsyncResult asyncResult)
        {
            string file = ((Task<string>)asyncResult).Result;
            object body;
            using (XmlReader reader = XmlReader.Create(file)) body = TargetTypes.Select(type => new XmlSerializer(type)).First(serializer => serializer.CanDeserialize(reader)).Deserialize(reader);
            File.Delete(file);
            return new ReceivedMessage { Body = body };
        }

        /// <summary>
        /// Close does nothing in this stub; System.Messaging's Close releases the queue's
        /// resources.
        /// </summary>
        public void Close() { }
    }

    public class ReceivedMessage : IMessage, IReceiveCompletedEventArgs
    {
        public object Body { get; set; }
        public IAsyncResult AsyncResult { get; set; }
    }
}
