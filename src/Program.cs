/*
 * Starts the WebSocket service. It configures log4net, creates one shared WebSocketHandler and
 * schedules that handler's periodic checks on timers. It then starts the SuperWebSocket server
 * from the application config and initialises the ESB client. Every received message and closed
 * session is routed from the server events into the same handler. Process exit stops both the
 * handler and the socket servers.
 */
using System;
using Newtonsoft.Json;
using System.Threading;
using System.Web.Script.Serialization;
using System.IO;
using System.Configuration;
using Newtonsoft.Json.Linq;
using SuperSocket.SocketBase;
using SuperWebSocket;
using ObviVo.Utilities;
using System.Diagnostics;
using ObviVo.Objects;
using SuperSocket.SocketEngine;
using SuperSocket.SocketEngine.Configuration;
using System.Security.Cryptography.X509Certificates;
using Aspen.aspenONE.ESB.AdminClient;
using log4net;
using ObviVo.WebSocket;
using SuperSocket.Common;

namespace ObviVo
{
    class Program
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(Program));
        /// <summary>
        /// Main, the timers, the server event handlers and the exit hook all use this one instance,
        /// so Main must assign it before execute wires them up.
        /// </summary>
        static WebSocketHandler webSocketHandler ;

        static void Main(string[] args)
        {
            string log4netConfigPath = "ObviVo.log4netConfiguration.xml";
            log4net.Config.XmlConfigurator.Configure(new FileInfo(log4netConfigPath));
            // Exposes the process id to log4net as the "pid" context property, so log patterns can
            // include it.
            log4net.GlobalContext.Properties["pid"] = Process.GetCurrentProcess().Id;

            Program program = new Program();
            webSocketHandler = new WebSocketHandler();
            program.execute(args);
        }

        private void execute(string[] args)
        {
            // System.Timers.Timer raises Elapsed on thread-pool threads, so each handler below can
            // run at the same time as server events and the other timers.
            System.Timers.Timer adminPageTimer = new System.Timers.Timer();
            adminPageTimer.Elapsed += new System.Timers.ElapsedEventHandler(webSocketHandler.OnAdminPageRefreshEvent);
            adminPageTimer.Interval = 1000;
            adminPageTimer.Enabled = true;

            // The idle check is scheduled only when Timeout is set and is not "0";
            // Connection.IdleTimeout also treats 0 as no timeout.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Timeout"]) && ConfigurationManager.AppSettings["Timeout"] != "0")
            {
                System.Timers.Timer idleTimer = new System.Timers.Timer();
                idleTimer.Elapsed += new System.Timers.ElapsedEventHandler(webSocketHandler.OnTimeoutEvent);
                idleTimer.Interval = 60000;
                idleTimer.Enabled = true;
            }


            System.Timers.Timer licenseTimer = new System.Timers.Timer();
            licenseTimer.Elapsed += new System.Timers.ElapsedEventHandler(webSocketHandler.OnLicenseCheckEvent);
            // 5 × 60 × 1000 = 300000 ms, so the license check runs every five minutes.
            licenseTimer.Interval = 5 * 60 * 1000;
            licenseTimer.Enabled = true;

            System.Timers.Timer noUserResourceTimer = new System.Timers.Timer();
            noUserResourceTimer.Elapsed += new System.Timers.ElapsedEventHandler(webSocketHandler.OnNoUserResourceCheckTimer);
            noUserResourceTimer.Interval = 60000;
            noUserResourceTimer.Enabled = true;  // enable the timer.

            System.Timers.Timer unregisterUserTimer = new System.Timers.Timer();
            unregisterUserTimer.Elapsed += new System.Timers.ElapsedEventHandler(webSocketHandler.OnUnRegisterUserCheckTimer);
            unregisterUserTimer.Interval = 150000;  // 2.5 min
            unregisterUserTimer.Enabled = true;  // enable the timer.

            // Stops the handler and the socket servers on a normal exit and after
            // Environment.Exit.
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
            Console.CancelKeyPress += (sender, e) => Environment.Exit(0);  // under Mono, Ctrl+C alone does not raise ProcessExit

            LogUtil.Setup();
            // The timers are already running before the server starts, so their first ticks can
            // come before any session exists.
            StartSuperWebSocketByConfig();

            // This runs whether or not the server started, and only after any started server can
            // already be receiving requests.
            webSocketHandler.InitESBClient();
        }

        private void CurrentDomain_ProcessExit(object sender, EventArgs args)
        {
            Logger.WriteString("WebSocketAppLog", "App Exit on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            webSocketHandler.WebSocketStop();
            SocketServerManager.Stop();
        }

        private void StartSuperWebSocketByConfig()
        {
            var socketServiceConfig = ConfigurationManager.GetSection("socketServer") as SocketServiceConfig;

            // If the section is missing or initialisation fails, the method returns without
            // starting a server or attaching handlers.
            if (!SocketServerManager.Initialize(socketServiceConfig)) { return; }

            // The server must be configured under the name SuperWebSocket and be a
            // WebSocketServer; the as cast gives null otherwise.
            var socketServer = SocketServerManager.GetServerByName("SuperWebSocket") as WebSocketServer;
            // Handlers are attached before Start, so no session or message event is raised before
            // they are in place.
            socketServer.NewMessageReceived += new SessionEventHandler<WebSocketSession, string>(socketServer_NewMessageReceived);
            socketServer.NewSessionConnected += new SessionEventHandler<WebSocketSession>(socketServer_NewSessionConnected);
            socketServer.SessionClosed += new SessionEventHandler<WebSocketSession, CloseReason>(socketServer_SessionClosed);

            // On a failed start, Stop releases whatever servers did come up.
            if (!SocketServerManager.Start())
            {
                SocketServerManager.Stop();
            }
        }

        private void socketServer_NewMessageReceived(WebSocketSession session, string e)
        {
            logger.Debug("new msg arrived session " + session.IdentityKey);
            webSocketHandler.HandleClientRequest(e, session);
        }

        private void socketServer_NewSessionConnected(WebSocketSession session)
        {
            Logger.WriteString("WebSocketAppLog", string.Format("{0}({1}) ----- {2} \n", session.IdentityKey, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "New Session Start"));
        }

        private void socketServer_SessionClosed(WebSocketSession session, CloseReason reason)
        {
            webSocketHandler.HandleClientSessionClose(session, reason);
        }
    }
}
