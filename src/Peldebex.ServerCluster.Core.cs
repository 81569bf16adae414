using PELDEBEX.ServerCluster.Message.Delegate;

namespace PELDEBEX.ServerCluster.Core
{
    // What other servers call over remoting.
    public interface IMessageServerInternal
    {
        void SendMessage(MessageEventArgs message);
        void SendFailedClientMessage(MessageEventArgs message);
    }

    // The application server's entry.
    public interface IMessageProxy
    {
        void SendMessage(MessageEventArgs message);
    }
}
