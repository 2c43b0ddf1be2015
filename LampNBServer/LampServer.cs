/*
 * Socket server whose sessions receive requests split by the telecom receive filter.
 * DispatchMessage sends a message to the session whose ID equals key, and does nothing when no
 * such session exists.
 */
using SuperSocket.SocketBase.Protocol;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using SensorHub.Servers;

namespace SensorHub.LampNBServer
{
    public class LampServer : AppServer<RaldezaSession>, LampNB.IDespatchServer
    {
       
        public LampServer()
              : base(new DefaultReceiveFilterFactory<LampNB.TelecomReceiveFilter, StringRequestInfo>())        
        {
          
        }

        public void DispatchMessage(string key, string message)
        {
            GetSessionByID(key)?.Send(message);
        }
      

    }
}
