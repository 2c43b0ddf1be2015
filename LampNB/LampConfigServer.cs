/*
 * Accepts text command lines split into a key before ":" and comma-separated parameters, and
 * forwards key and message pairs to another server.
 */
using System.Text;

using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Protocol;

namespace SensorHub.LampNB
{
    interface IDespatchServer
    {
        void DispatchMessage(string key, string message);
    }

    public class LampConfigServer : AppServer<LampConfigSession>
    {
        private IDespatchServer despatchServer;
        public LampConfigServer()
            : base(new CommandLineReceiveFilterFactory(Encoding.Default, new BasicRequestInfoParser(":", ",")))
        {

        }

        protected override void OnStarted()
        {
            // Resolved once at start-up; null when no server named "LampServer" that implements
            // IDespatchServer exists.
            this.despatchServer = this.Bootstrap.GetServerByName("LampServer") as IDespatchServer;
            base.OnStarted();
        }

        internal void DespatchMessage(string key, string message)
        {
            this.despatchServer.DispatchMessage(key, message);
        }
    }
}
