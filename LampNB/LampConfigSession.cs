/*
 * Session for each lamp configuration connection; it receives string requests and adds no
 * behaviour of its own.
 */
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Protocol;
using SuperSocket.SocketBase.Config;

namespace SensorHub.LampNB
{
    public class LampConfigSession : AppSession<LampConfigSession, StringRequestInfo>
    {

        public LampConfigSession()
        {

        }
    }
}
