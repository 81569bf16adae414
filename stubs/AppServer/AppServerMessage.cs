// Stand-in for the cluster's application server, another program: it serves IMessageProxy over
// remoting at tcp://localhost:<first argument>/AppServerMessage and prints each message.
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Message.Delegate;

public class AppServerMessage : MarshalByRefObject, IMessageProxy
{
    public void SendMessage(MessageEventArgs message)
    {
        Console.WriteLine("MessageType={0}, SessionId={1}", message.MessageType, message.SessionId);
    }

    public override object InitializeLifetimeService() { return null; }

    public static void Main(string[] args)
    {
        ChannelServices.RegisterChannel(new TcpChannel(int.Parse(args[0])), false);
        RemotingServices.Marshal(new AppServerMessage(), "AppServerMessage");
        Thread.Sleep(Timeout.Infinite);
    }
}
