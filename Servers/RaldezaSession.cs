using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Protocol;

namespace SensorHub.Servers
{
    /// <summary>
    /// One device or concentrator connection; HubAddr is the code it registered with.
    /// </summary>
    public class RaldezaSession : AppSession<RaldezaSession, StringRequestInfo>
    {
        public string HubAddr { get; set; }
    }
}
