// A small stand-in for SuperSocket 1.6, written for SensorHub: one session per TCP connection.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;

namespace SuperSocket.SocketBase
{
    /// <summary>
    /// Initialize binds the session to its server and socket and marks it connected, and Close
    /// clears that mark under a separate lock from Send's. Send writes straight to the socket on
    /// the caller's thread and loops until every byte is out, unlike SuperSocket, which puts
    /// outgoing data on a send queue and sends it asynchronously.
    /// </summary>
    public class AppSession<TSession, TRequestInfo> : IAppSession
        where TSession : AppSession<TSession, TRequestInfo>, new()
        where TRequestInfo : class, IRequestInfo
    {
        private readonly object m_SyncRoot = new object();
        private readonly object m_SendLock = new object();
        private bool m_Connected;
        private int m_Notified;

        public AppServerBase<TSession, TRequestInfo> AppServer { get; private set; }
        public string SessionID { get; private set; }
        public IPEndPoint RemoteEndPoint { get; private set; }
        internal Socket Socket { get; private set; }
        internal CloseReason CloseReason { get; private set; }

        // The server's log.
        public ILog Logger
        {
            get { return AppServer.Logger; }
        }

        public bool Connected
        {
            get { return m_Connected; }
        }

        internal void Initialize(AppServerBase<TSession, TRequestInfo> appServer, Socket socket)
        {
            AppServer = appServer;
            Socket = socket;
            SessionID = Guid.NewGuid().ToString();
            RemoteEndPoint = socket.RemoteEndPoint as IPEndPoint;
            m_Connected = true;
        }

        // Sends the text as UTF-8.
        public void Send(string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            Send(data, 0, data.Length);
        }

        /// <summary>
        /// Sends the bytes before returning. A closed session sends nothing; a failed send is
        /// logged and closes the session. Neither throws.
        /// </summary>
        public void Send(byte[] data, int offset, int length)
        {
            lock (m_SendLock)
            {
                if (!m_Connected)
                    return;
                try
                {
                    for (int sent = 0; sent < length; )
                        sent += Socket.Send(data, offset + sent, length - sent, SocketFlags.None);
                }
                catch (Exception e)
                {
                    Logger.Error("Send failed in session " + SessionID + ": " + e.Message);
                    Close(CloseReason.SocketError);
                }
            }
        }

        public void Close()
        {
            Close(CloseReason.ServerClosing);
        }

        // Closes the connection; the first reason given is kept.
        internal void Close(CloseReason reason)
        {
            lock (m_SyncRoot)
            {
                if (!m_Connected)
                    return;
                m_Connected = false;
                CloseReason = reason;
            }
            try
            {
                Socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            Socket.Close();
        }

        // Tells the server, once, that the session is closed.
        internal void NotifyClosed(CloseReason reason)
        {
            if (Interlocked.Exchange(ref m_Notified, 1) == 0)
                AppServer.SessionClosed((TSession)this, reason);
        }
    }
}
