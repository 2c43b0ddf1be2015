/*
 * A SuperSocket server whose sessions are RaldezaSession, where each connection's bytes are framed
 * by a new FixedHeaderMarkReceiveFilterTest.
 */
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Protocol;

namespace SensorHub.Servers
{
    /// <summary>
    /// FixedHeaderServer实例
    /// </summary>
    public class RaldezaServerTest : AppServer<RaldezaSession>
    {
        public RaldezaServerTest()
            : base(new DefaultReceiveFilterFactory<FixedHeaderMarkReceiveFilterTest, StringRequestInfo>())
        {
        
        }

    }
}
