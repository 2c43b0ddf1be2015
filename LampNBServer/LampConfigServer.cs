/*
 * Runs a SuperSocket server whose sessions receive newline-terminated text through
 * LineReceiveFilter, which handles each line itself; the session adds nothing to its base class,
 * and IDespatchServer declares a keyed message-dispatch contract.
 */
using SensorHub.Servers;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Protocol;
using System;

namespace SensorHub.LampNBServer
{
    /*
     * 支持单灯配置下发的电信平台消息服务器
     */
    public class LampConfigServer : AppServer<LampConfigSession>
    {
        public LampConfigServer() : base(new DefaultReceiveFilterFactory<LineReceiveFilter, StringRequestInfo>())
        {

        }
    }

    public class LampConfigSession : AppSession<LampConfigSession, StringRequestInfo>
    {
        public LampConfigSession()
            : base()
        {

        }
    }
    interface IDespatchServer
    {
        void DispatchMessage(String key, String message);
    }
}
