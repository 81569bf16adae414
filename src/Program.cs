/*
 * Runs the message server. It loads Constants from app settings and opens queues backed by files.
 * It publishes MessageServerInternal on a TCP remoting channel for other servers and gets a proxy
 * to the application server's IMessageProxy. It then runs the server until Ctrl+C.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Message.Queue;

namespace PELDEBEX.ServerCluster.Message
{
    public class Program
    {
        public static void ReadConstants()
        {
            // Each public static field of Constants takes the app setting with the same name,
            // converted to the field's type. A missing setting leaves a string field null and
            // makes a value-type field throw InvalidCastException.
            foreach (FieldInfo field in typeof(Constants).GetFields()) field.SetValue(null, Convert.ChangeType(ConfigurationManager.AppSettings[field.Name], field.FieldType));
        }

        public static void Main()
        {
            // Must run before anything reads Constants, such as the port and queue name used
            // below.
            ReadConstants();
            IMessageQueueFactory messageQueueFactory = new FileMessageQueueFactory(ConfigurationManager.AppSettings["QueueRoot"]);

            // Before Activator.GetObject, which under Mono registers a tcp channel of its own.
            ChannelServices.RegisterChannel(new TcpChannel(Constants.InternalTcpPort), false);
            // Publishes this single instance at the URI "MessageServerInternal" on the channel
            // registered above.
            RemotingServices.Marshal(new MessageServerInternal(messageQueueFactory, Constants.NormalMsmqName), "MessageServerInternal");
            // GetObject only builds a proxy; nothing connects to the URL until the first call.
            IMessageProxy appServerMessage = (IMessageProxy)Activator.GetObject(typeof(IMessageProxy), ConfigurationManager.AppSettings["AppServerMessageUrl"]);

            PELDEBEXMessageServer server = new PELDEBEXMessageServer(messageQueueFactory, appServerMessage);
            server.Start();
            ManualResetEvent stopped = new ManualResetEvent(false);
            // Setting Cancel keeps the process alive after Ctrl+C, so WaitOne returns and Stop
            // still runs.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
            stopped.WaitOne();
            server.Stop();
        }
    }
}
