/*
 * Declares the queue abstraction the message server works through. A factory opens a queue by
 * address or by path. Each queue sends objects and receives one message at a time: BeginReceive
 * starts the wait, ReceiveCompleted fires when a message arrives, and EndReceive returns its body.
 * The formatter is exposed so callers can set the target types used for reading.
 */
using System;

namespace PELDEBEX.ServerCluster.Message.Queue
{
    public interface IMessageQueueFactory
    {
        IMessageQueue Get(string address);
        IMessageQueue SafeCreate(string path);
    }

    public interface IMessageQueue
    {
        string Path { get; }
        DefaultPropertiesToSend DefaultPropertiesToSend { get; }
        object Formatter { get; }
        event EventHandler<IReceiveCompletedEventArgs> ReceiveCompleted;
        IAsyncResult BeginReceive();
        IMessage EndReceive(IAsyncResult asyncResult);
        void Send(object message);
        void Send(object message, string label);
        void Close();
    }

    public class DefaultPropertiesToSend
    {
        public bool Recoverable { get; set; }
    }

    public interface IMessage
    {
        object Body { get; }
    }

    public interface IReceiveCompletedEventArgs
    {
        IAsyncResult AsyncResult { get; }
    }

    public interface IXmlMessageFormatter
    {
        Type[] TargetTypes { get; set; }
    }
}
