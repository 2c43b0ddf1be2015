using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Protocol;

namespace SensorHub.Servers
{
    /// <summary>
    /// Server for concentrators and 433 MHz devices; each frame goes to the command named by its
    /// device type.
    /// </summary>
    public class RaldezaServer : AppServer<RaldezaSession>
    {
        public RaldezaServer()
            : base(new DefaultReceiveFilterFactory<RaldezaReceiveFilter, StringRequestInfo>())
        {
        }
    }
}
