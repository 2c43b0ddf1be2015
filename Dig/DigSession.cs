/*
 * Session type for the inclinometer protocol that adds only a settable address string; DigServer
 * uses RaldezaSession instead.
 */
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Protocol;

namespace SensorHub.Dig
{
    /// <summary>
    /// 倾角 会话
    /// </summary>
    public class DigSession : AppSession<DigSession, StringRequestInfo>
    {
        private string address;
        public string Addrress
        {
            get { return address; }
            set { address=value; }
        }
        public DigSession()
        {
        }
    }
}
