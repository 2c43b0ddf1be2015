// A small stand-in for SuperSocket 1.6, written for SensorHub: the bootstrap that creates,
// starts and stops the servers listed in the superSocket section of App.config.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Xml;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Logging;

namespace SuperSocket.SocketBase.Config
{
    // One <server name=".." serverType="Type, Assembly" ip=".." port=".."/> entry.
    public class ServerConfig
    {
        public string Name { get; set; }
        public string ServerType { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
    }
}

namespace SuperSocket.SocketEngine
{
    /// <summary>
    /// Reads &lt;superSocket&gt;&lt;servers&gt;&lt;server .../&gt;...&lt;/servers&gt;&lt;/superSocket&gt;.
    /// </summary>
    public class SocketServiceConfig : IConfigurationSectionHandler
    {
        public SocketServiceConfig()
        {
            Servers = new List<ServerConfig>();
        }

        public List<ServerConfig> Servers { get; private set; }

        public object Create(object parent, object configContext, XmlNode section)
        {
            SocketServiceConfig config = new SocketServiceConfig();
            foreach (XmlElement server in section.SelectNodes("servers/server"))
            {
                config.Servers.Add(new ServerConfig
                {
                    Name = server.GetAttribute("name"),
                    ServerType = server.GetAttribute("serverType"),
                    Ip = server.GetAttribute("ip"),
                    Port = server.HasAttribute("port") ? Convert.ToInt32(server.GetAttribute("port")) : 0
                });
            }
            return config;
        }
    }

    public static class BootstrapFactory
    {
        public static IBootstrap CreateBootstrap()
        {
            // This stub reads the superSocket section only in Initialize, which logs and returns
            // false when the section is missing, whereas the CreateBootstrap of SuperSocket 1.6
            // reads the section itself and throws ConfigurationErrorsException when it is missing.
            return new DefaultBootstrap();
        }
    }

    // Its own messages go to Logs/SuperSocket.log.
    internal class DefaultBootstrap : IBootstrap
    {
        private readonly List<IWorkItem> m_Servers = new List<IWorkItem>();
        private readonly ILog m_Log = new FileLog("SuperSocket");
        private bool m_Initialized;

        public IEnumerable<IWorkItem> AppServers
        {
            get { return m_Servers; }
        }

        public bool Initialize()
        {
            if (m_Initialized)
                return true;
            SocketServiceConfig config = ConfigurationManager.GetSection("superSocket") as SocketServiceConfig;
            if (config == null)
            {
                m_Log.Error("The configuration has no superSocket section");
                return false;
            }
            bool result = true;
            foreach (ServerConfig serverConfig in config.Servers)
            {
                try
                {
                    object server = Activator.CreateInstance(Type.GetType(serverConfig.ServerType, true));
                    if (!(server is IServerControl))
                        throw new ConfigurationErrorsException(serverConfig.ServerType + " is not an AppServer");
                    ((IServerControl)server).Setup(serverConfig, this);
                    m_Servers.Add((IWorkItem)server);
                }
                catch (Exception e)
                {
                    m_Log.Error("Cannot create server " + serverConfig.Name + ": " + (e is TargetInvocationException ? e.InnerException : e));
                    result = false;
                }
            }
            m_Initialized = true;
            return result;
        }

        public StartResult Start()
        {
            Initialize();
            if (m_Servers.Count == 0)
                return StartResult.None;
            List<IServerControl> started = m_Servers.Cast<IServerControl>().Where(s => s.Listen()).ToList();
            // Every server listens before any OnStarted runs, so OnStarted can find the others.
            foreach (IServerControl server in started)
                server.NotifyStarted();
            if (started.Count == m_Servers.Count)
                return StartResult.Success;
            return started.Count == 0 ? StartResult.Failed : StartResult.PartialSuccess;
        }

        public void Stop()
        {
            foreach (IServerControl server in m_Servers)
                server.Stop();
        }

        public object GetServerByName(string name)
        {
            return m_Servers.FirstOrDefault(s => s.Name == name);
        }
    }
}
