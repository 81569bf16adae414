/*
 * Declares a server's start and stop contract and its type and log-name enums.
 */
namespace PELDEBEX.ServerCluster.Server
{
    public interface IServerControl
    {
        void Start();
        void Stop();
    }

    public enum ServerType { Internal }

    public enum ServerLogName { TcpToApp }
}
