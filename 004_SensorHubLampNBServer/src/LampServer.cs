using SuperSocket.SocketBase.Protocol;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using SensorHub.Servers;

namespace SensorHub.LampNBServer
{
    /// <summary>
    /// Each connection uses a new TelecomReceiveFilter to split incoming data into string requests.
    /// </summary>
    public class LampServer : AppServer<RaldezaSession>
    {
       
        public LampServer()
              : base(new DefaultReceiveFilterFactory<TelecomReceiveFilter, StringRequestInfo>())        
        {
          
        }
      

    }
}
