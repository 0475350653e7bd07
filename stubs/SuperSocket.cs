// Stand-in for SuperSocket / SuperWebSocket, which NuGet does not serve: only the members ObviVo
// calls, with the websocket protocol handed on to WebSocketSharp-netstandard.
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using SuperSocket.SocketBase;
using SuperSocket.SocketEngine.Configuration;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SuperSocket.SocketBase
{
    public delegate void SessionEventHandler<TSession>(TSession session);
    public delegate void SessionEventHandler<TSession, TEventArgs>(TSession session, TEventArgs value);

    /// <summary>
    /// SuperSocket's own CloseReason has more values, such as TimeOut and SocketError; this stub
    /// has only the three that OnClose below can give.
    /// </summary>
    public enum CloseReason
    {
        ClientClosing,
        ServerClosing,
        ServerShutdown
    }
}

namespace SuperSocket.Common
{
    public static class LogUtil
    {
        /// <summary>Nothing to set up: the program's own log4net configuration does the logging.</summary>
        public static void Setup()
        {
        }
    }
}

namespace SuperSocket.SocketEngine.Configuration
{
    /// <summary>The socketServer section: &lt;servers&gt;&lt;server name="" ip="Any" port="" /&gt;&lt;/servers&gt;.</summary>
    public class SocketServiceConfig : ConfigurationSection
    {
        [ConfigurationProperty("servers")]
        [ConfigurationCollection(typeof(ServerConfig), AddItemName = "server")]
        public ServerConfigCollection Servers
        {
            get { return (ServerConfigCollection)base["servers"]; }
        }
    }

    public class ServerConfigCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new ServerConfig();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ServerConfig)element).Name;
        }
    }

    public class ServerConfig : ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true)]
        public string Name { get { return (string)base["name"]; } }

        [ConfigurationProperty("ip", DefaultValue = "Any")]
        public string Ip { get { return (string)base["ip"]; } }

        [ConfigurationProperty("port", IsRequired = true)]
        public int Port { get { return (int)base["port"]; } }
    }
}

namespace SuperSocket.SocketEngine
{
    public static class SocketServerManager
    {
        private static List<SuperWebSocket.WebSocketServer> servers = new List<SuperWebSocket.WebSocketServer>();

        public static bool Initialize(SocketServiceConfig config)
        {
            if (config == null)
            {
                return false;
            }
            servers = config.Servers.Cast<ServerConfig>()
                .Select(s => new SuperWebSocket.WebSocketServer(s.Name, s.Ip, s.Port)).ToList();
            return servers.Count > 0;
        }

        public static object GetServerByName(string name)
        {
            return servers.FirstOrDefault(s => s.Name == name);
        }

        public static bool Start()
        {
            try
            {
                servers.ForEach(s => s.Start());
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void Stop()
        {
            servers.ForEach(s => s.Stop());
        }
    }
}

namespace SuperWebSocket
{
    /// <summary>Listens at ws://ip:port/sample; each socket there is one WebSocketSession.</summary>
    public class WebSocketServer
    {
        public event SessionEventHandler<WebSocketSession, string> NewMessageReceived;
        public event SessionEventHandler<WebSocketSession> NewSessionConnected;
        public event SessionEventHandler<WebSocketSession, CloseReason> SessionClosed;

        internal string Name { get; private set; }
        internal bool Stopping { get; private set; }
        private WebSocketSharp.Server.WebSocketServer server;

        internal WebSocketServer(string name, string ip, int port)
        {
            Name = name;
            server = new WebSocketSharp.Server.WebSocketServer(ip == "Any" ? IPAddress.Any : IPAddress.Parse(ip), port);
            server.AddWebSocketService<WebSocketSession>("/sample", session => session.server = this);
            server.Log.Output = (data, file) => log4net.LogManager.GetLogger(typeof(WebSocketServer)).Info(data);
        }

        internal void Start()
        {
            Stopping = false;
            server.Start();
        }

        internal void Stop()
        {
            Stopping = true;
            server.Stop();
        }

        internal void Connected(WebSocketSession session)
        {
            NewSessionConnected?.Invoke(session);
        }

        internal void Received(WebSocketSession session, string message)
        {
            NewMessageReceived?.Invoke(session, message);
        }

        internal void Closed(WebSocketSession session, CloseReason reason)
        {
            SessionClosed?.Invoke(session, reason);
        }
    }

    public class WebSocketSession : WebSocketBehavior
    {
        internal WebSocketServer server;
        private bool closedByServer;

        /// <summary>Unique for each socket.</summary>
        public string IdentityKey
        {
            get { return ID; }
        }

        public IPEndPoint RemoteEndPoint
        {
            get { return Context.UserEndPoint; }
        }

        /// <summary>Sends one text frame.</summary>
        public void SendResponse(string message)
        {
            Send(message);
        }

        public void Close()
        {
            closedByServer = true;
            Context.WebSocket.Close();
        }

        protected override void OnOpen()
        {
            server.Connected(this);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            if (e.IsText)
            {
                server.Received(this, e.Data);
            }
        }

        protected override void OnClose(CloseEventArgs e)
        {
            server.Closed(this, server.Stopping ? CloseReason.ServerShutdown
                : closedByServer ? CloseReason.ServerClosing : CloseReason.ClientClosing);
        }
    }
}
