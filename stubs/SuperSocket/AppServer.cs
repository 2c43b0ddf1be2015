// A small stand-in for SuperSocket 1.6, written for SensorHub: the TCP server. Each accepted
// connection gets a session, a receive filter and a receive thread, which runs the command named
// by each request's key.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;

namespace SuperSocket.SocketBase
{
    /// <summary>
    /// This enum has no InternalError value, unlike the CloseReason of SuperSocket 1.6.
    /// </summary>
    public enum CloseReason { Unknown, ServerShutdown, ClientClosing, ServerClosing, ApplicationError, SocketError, TimeOut, ProtocolError }

    public enum StartResult { None, Success, PartialSuccess, Failed }

    public interface IAppSession
    {
        string SessionID { get; }
        ILog Logger { get; }
        bool Connected { get; }
        void Close();
    }

    // A configured server, as the bootstrap lists it.
    public interface IWorkItem
    {
        string Name { get; }
        int Port { get; }
    }

    public interface IBootstrap
    {
        // Creates every server configured in the superSocket section.
        bool Initialize();
        // Starts listening on every server, then calls each server's OnStarted.
        StartResult Start();
        void Stop();
        // The server with that name, or null.
        object GetServerByName(string name);
        IEnumerable<IWorkItem> AppServers { get; }
    }

    // What the bootstrap does with the servers it creates.
    internal interface IServerControl
    {
        void Setup(ServerConfig config, IBootstrap bootstrap);
        bool Listen();
        void NotifyStarted();
        void Stop();
    }

    public abstract class AppServerBase<TSession, TRequestInfo> : IWorkItem, IServerControl
        where TSession : AppSession<TSession, TRequestInfo>, new()
        where TRequestInfo : class, IRequestInfo
    {
        private readonly IReceiveFilterFactory<TRequestInfo> m_ReceiveFilterFactory;
        private readonly ConcurrentDictionary<string, TSession> m_Sessions = new ConcurrentDictionary<string, TSession>();
        private readonly Dictionary<string, Type> m_CommandTypes = new Dictionary<string, Type>();
        private readonly Dictionary<string, CommandBase<TSession, TRequestInfo>> m_Commands = new Dictionary<string, CommandBase<TSession, TRequestInfo>>();
        private string m_Ip;
        private Socket m_Listener;

        protected AppServerBase(IReceiveFilterFactory<TRequestInfo> receiveFilterFactory)
        {
            m_ReceiveFilterFactory = receiveFilterFactory;
            Name = GetType().Name;
            Logger = new FileLog(Name);
        }

        public string Name { get; private set; }
        // Once listening, the port actually bound (so port 0 works).
        public int Port { get; private set; }
        public ILog Logger { get; private set; }
        public IBootstrap Bootstrap { get; private set; }

        // The connected session with that id, or null.
        public TSession GetSessionByID(string sessionID)
        {
            TSession session;
            return sessionID != null && m_Sessions.TryGetValue(sessionID, out session) ? session : null;
        }

        // Stops listening and closes every session (OnSessionClosed with ServerShutdown).
        public void Stop()
        {
            Socket listener = Interlocked.Exchange(ref m_Listener, null);
            if (listener == null)
                return;
            listener.Close();
            foreach (TSession session in m_Sessions.Values.ToArray())
            {
                session.Close(CloseReason.ServerShutdown);
                session.NotifyClosed(CloseReason.ServerShutdown);
            }
            Logger.Info("Stopped");
        }

        protected virtual void OnStarted()
        {
        }

        // Forgets the session; overrides must call the base.
        protected virtual void OnSessionClosed(TSession session, CloseReason reason)
        {
            TSession removed;
            m_Sessions.TryRemove(session.SessionID, out removed);
            Logger.Info("Session closed: " + session.SessionID + ", " + reason);
        }

        internal void SessionClosed(TSession session, CloseReason reason)
        {
            try
            {
                OnSessionClosed(session, reason);
            }
            catch (Exception e)
            {
                TSession removed;
                m_Sessions.TryRemove(session.SessionID, out removed);
                Logger.Error("OnSessionClosed failed: " + e);
            }
        }

        void IServerControl.Setup(ServerConfig config, IBootstrap bootstrap)
        {
            Name = string.IsNullOrEmpty(config.Name) ? GetType().Name : config.Name;
            m_Ip = config.Ip;
            Port = config.Port;
            Bootstrap = bootstrap;
            Logger = new FileLog(Name);

            // Commands: the non-abstract subclasses of CommandBase for this session type in the
            // server's assembly, by class name; each is created on first use.
            Type[] types;
            try
            {
                types = GetType().Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            lock (m_Commands)
            {
                m_Commands.Clear();
                m_CommandTypes.Clear();
                // Commands are keyed only by class name and are created when their first request
                // arrives, whereas SuperSocket 1.6 creates them while the server is set up and
                // keys each one by its Name property, which a command may override.
                foreach (Type type in types.Where(t => !t.IsAbstract && typeof(CommandBase<TSession, TRequestInfo>).IsAssignableFrom(t)))
                    m_CommandTypes[type.Name] = type;
            }
        }

        bool IServerControl.Listen()
        {
            IPAddress address = string.IsNullOrEmpty(m_Ip) || m_Ip == "Any" ? IPAddress.Any : IPAddress.Parse(m_Ip);
            Socket listener = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Bind(new IPEndPoint(address, Port));
                listener.Listen(100);
            }
            catch (Exception e)
            {
                listener.Close();
                Logger.Error("Cannot listen on " + address + ":" + Port + ": " + e.Message);
                return false;
            }
            Port = ((IPEndPoint)listener.LocalEndPoint).Port;
            m_Listener = listener;
            StartThread(() => AcceptLoop(listener));
            Logger.Info("Listening on " + address + ":" + Port);
            return true;
        }

        void IServerControl.NotifyStarted()
        {
            try
            {
                OnStarted();
            }
            catch (Exception e)
            {
                Logger.Error("OnStarted failed: " + e);
            }
        }

        private static void StartThread(ThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = true;
            thread.Start();
        }

        private void AcceptLoop(Socket listener)
        {
            while (m_Listener == listener)
            {
                Socket socket;
                try
                {
                    socket = listener.Accept();
                }
                catch (Exception)
                {
                    continue;
                }
                TSession session = new TSession();
                session.Initialize(this, socket);
                IReceiveFilter<TRequestInfo> filter = m_ReceiveFilterFactory.CreateFilter();
                filter.Session = session;
                m_Sessions[session.SessionID] = session;
                Logger.Info("Session connected: " + session.SessionID + ", " + session.RemoteEndPoint);
                StartThread(() => ReceiveLoop(session, filter));
            }
        }

        private void ReceiveLoop(TSession session, IReceiveFilter<TRequestInfo> filter)
        {
            byte[] buffer = new byte[4096];
            CloseReason reason = CloseReason.ClientClosing;
            try
            {
                int read;
                while (session.Connected && (read = session.Socket.Receive(buffer)) > 0)
                {
                    if (!ProcessInput(session, filter, buffer, 0, read))
                    {
                        reason = CloseReason.ProtocolError;
                        break;
                    }
                }
            }
            catch (SocketException e)
            {
                if (e.SocketErrorCode != SocketError.ConnectionReset)
                    reason = CloseReason.SocketError;
            }
            catch (ObjectDisposedException)
            {
            }
            // A session closed earlier keeps the reason it was closed with.
            session.Close(reason);
            session.NotifyClosed(session.CloseReason);
        }

        // Filters the input until no bytes are left; false on a protocol error.
        private bool ProcessInput(TSession session, IReceiveFilter<TRequestInfo> filter, byte[] buffer, int offset, int length)
        {
            while (length > 0 && session.Connected)
            {
                int rest;
                TRequestInfo request;
                try
                {
                    request = filter.Filter(buffer, offset, length, false, out rest);
                }
                catch (Exception e)
                {
                    Logger.Error("Receive filter failed in session " + session.SessionID + ": " + e);
                    filter.Reset();
                    return true;
                }
                if (filter.State == FilterState.Error)
                {
                    Logger.Error("Protocol error in session " + session.SessionID);
                    return false;
                }
                if (request != null)
                    ExecuteCommand(session, request);
                if (rest <= 0 || rest >= length)
                    return true;
                offset = offset + length - rest;
                length = rest;
            }
            return true;
        }

        private void ExecuteCommand(TSession session, TRequestInfo request)
        {
            try
            {
                CommandBase<TSession, TRequestInfo> command = null;
                Type type;
                lock (m_Commands)
                {
                    if (request.Key != null && !m_Commands.TryGetValue(request.Key, out command) && m_CommandTypes.TryGetValue(request.Key, out type))
                    {
                        command = (CommandBase<TSession, TRequestInfo>)Activator.CreateInstance(type);
                        m_Commands[request.Key] = command;
                    }
                }
                if (command == null)
                {
                    StringRequestInfo text = request as StringRequestInfo;
                    Logger.Info("Unknown request: " + request.Key + ", " + (text == null ? "" : text.Body));
                    return;
                }
                command.ExecuteCommand(session, request);
            }
            catch (Exception e)
            {
                // A failing command is only logged here and its session stays open, whereas the
                // default exception handling of a SuperSocket 1.6 session logs the error and
                // closes the session with ApplicationError.
                Logger.Error("Command " + request.Key + " failed: " + (e is TargetInvocationException ? e.InnerException : e));
            }
        }
    }

    /// <summary>
    /// A server of text requests that creates a TSession per connection.
    /// </summary>
    public class AppServer<TSession> : AppServerBase<TSession, StringRequestInfo>
        where TSession : AppSession<TSession, StringRequestInfo>, new()
    {
        public AppServer(IReceiveFilterFactory<StringRequestInfo> receiveFilterFactory)
            : base(receiveFilterFactory)
        {
        }
    }
}
