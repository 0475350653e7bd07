/*
 * Bridges websocket client connections to a message bus and an admin service. InitializeESBClient
 * must run first: it creates the shared bus client, the status object and the admin worker, and
 * starts a heartbeat timer. TerminateESBClient stops them in reverse order. Outgoing requests go
 * through HandleESBRequest, which picks an exchange and route from the connection according to the
 * request type. Incoming replies are parsed by correlation ID ("connectionKey:channelID"), matched
 * to a pooled connection and sent back as JSON. Bind and UnBind results are written as resource
 * history, so resources whose users are gone can later be released. Static fields hold the bus
 * client, the admin worker, the mail route and partial large-message buffers for all sessions.
 */
using Aspen.ixreRio.ESBCommon;
using ObviVo.Admin;
using ObviVo.ESB;
using ObviVo.Objects;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using SuperWebSocket;
using System.Web.Script.Serialization;

using ObviVo.WebSocket;
using ObviVo.Entities;

using System.Net.Mail;
using System.Configuration;
using System.Xml;
using Aspen.ixreRio.Message;
using System.Threading;

namespace ObviVo.Utilities
{
    public static class Utility
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(WebSocketHandler));
        /// <summary>
        /// Partial large-message text, keyed by "sessionIdentityKey:channelID". HandleLargeMessage
        /// appends slices to it and RemoveAllLargeMessage clears it on logout.
        /// </summary>
        private static ConcurrentDictionary<string, string> largeMessageCollection = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Runs HeartbeatMethod periodically once InitializeESBClient succeeds, and is disposed
        /// first in TerminateESBClient.
        /// </summary>
        private static Timer statusTimer = null;
        /// <summary>
        /// Created when the type is initialized and shared by every admin page request; its
        /// PrevAdminData keeps the last snapshot that was sent.
        /// </summary>
        private static AdminData adminData = new AdminData();
        /// <summary>
        /// Resolved once from the running assembly's file version and put into every status
        /// identifier.
        /// </summary>
        private static string SERVICE_VERSION = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
        private static string BASE_COMPONENT_IDENTIFIER = string.Format("{0}:{1}:{2}", GlobalNames.COMPONENT_NAME_WEBSOCKET_SERVER,
                                                                                         SERVICE_VERSION,
                                                                                         System.Environment.MachineName);
        /// <summary>
        /// Filled by GetMailExchangeRoute from the latest lookup reply, so all connections see the
        /// last mail route resolved.
        /// </summary>
        public static string mailExchange;
        public static string mailRoute;
        static private ESBClient esbClient;
        static private WebsocketServerStatus serverStatus;
        static private AdminWorker adminWorker;

        /// <summary>
        /// Selects which exchange and route pair HandleESBRequest reads from the connection. Only
        /// LOOKUP, ESB, UNREGISTER_APP, MAIL and SHARE map to a route; the rest are used as
        /// session-termination reasons.
        /// </summary>
        public enum RequestType
        {
            LOOKUP,
            ESB,
            MAIL,
            SHARE,
            LOG_OUT,
            BROWSER_CLOSED,
            BROWSER_DISCONNECTED,
            CLIENT_TIMEOUT,
            SERVER_SHUTDOWN,
            ADAPTER_NO_USER,
            UNREGISTER_APP
        }

        /// <summary>
        /// Startup order matters: the admin worker needs the status object, and the timer interval
        /// comes from the status object's heartbeat hours, minutes and seconds. Any exception is
        /// logged and leaves later fields null, which TerminateESBClient tolerates.
        /// </summary>
        public static void InitializeESBClient()
        {
            try
            {
                Process proc = Process.GetCurrentProcess();
                // Builds an identifier of the form component:version:machine:processId, so several
                // server processes on one host report separately.
                string statusIdentifier = string.Format("{0}:{1}", BASE_COMPONENT_IDENTIFIER, proc.Id);

                esbClient = new ESBClient();
                esbClient.initialize();

                serverStatus = new WebsocketServerStatus(statusIdentifier);

                adminWorker = new AdminWorker(serverStatus, statusIdentifier);
                adminWorker.startup(statusIdentifier);

                TimerCallback heartbeatCallback = new TimerCallback(HeartbeatMethod);
                TimeSpan heartbeatInterval = new TimeSpan(serverStatus.HeartbeatHours, serverStatus.HeartbeatMinutes, serverStatus.HeartbeatSeconds);
                // The first tick comes one interval after start, so the explicit call below sends
                // a status message right away.
                statusTimer = new Timer(heartbeatCallback, adminWorker, heartbeatInterval, heartbeatInterval);
                HeartbeatMethod(adminWorker);
            }
            catch (System.Exception ex)
            {
                Logger.WriteString("WebSocketAppLog","InitializeESBClient on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") 
                                           + " with error message:"+ex.Message, true);
            }
        }
        /// <summary>
        /// Timer callback whose state is the AdminWorker passed in InitializeESBClient. Exceptions
        /// are swallowed so a failed status send never leaves the timer thread.
        /// </summary>
        public static void HeartbeatMethod(object state)
        {
            try
            {
                AdminWorker worker = (AdminWorker)state;

                string statusMessage = worker.ServerStatus.createAdminStatusMessage();
                worker.sendStatusToAgent(statusMessage);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Extension method that serializes with the serializer's default maximum JSON length,
        /// unlike ResponseJsonMessage.
        /// </summary>
        public static string ToJson(this object message)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(message);
        }
        public static string ResponseJsonMessage(object message)
        {
            // Raises the length limit to int.MaxValue so large responses, such as file contents,
            // can be serialized.
            JavaScriptSerializer serializer = new JavaScriptSerializer()
            {
                MaxJsonLength = int.MaxValue
            };
            return serializer.Serialize(message);
        }
        /// <summary>
        /// Resolves a denial-list application session ID to its user. A stored session matches only
        /// if encrypting its ID with its user name reproduces appSessionID and CheckTimeStamp
        /// accepts its timestamp. The method returns false with empty outputs when nothing matches;
        /// an exception is logged and then handled the same way.
        /// </summary>
        public static bool GetDenialUserID(string appSessionID, out string userID, out Guid sessionID)
        {
            userID = string.Empty;
            sessionID = Guid.Empty;

            List<Session> sessions = Extention.Persistence.GetDenialUsers(appSessionID);
            if (sessions == null || sessions.Count <= 0)
            {
                return false;
            }

            try
            {
                foreach (var session in sessions)
                {
                    // Application session IDs are always derived as EncryptData(sessionGuid,
                    // userName), the same derivation GetUserAppSessionIDsInDataBase uses.
                    if (appSessionID == Extention.EncryptData(session.ID.ToString(), session.UserName))
                    {
                        if (session.DateTime.HasValue && Extention.CheckTimeStamp(session.DateTime.Value, appSessionID))
                        {
                            userID = session.UserName;
                            sessionID = session.ID;

                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteString(appSessionID, "Exception on GetDenialUserID with error message:" + ex.Message, true);
            }
            Logger.WriteString(appSessionID, "Denial User Info message(" +
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ")"
                + "------ this user didn't be found in database.", false);

            return false;
        }

        /// <summary>
        /// Queues one request on the bus for a client connection. Types with no mapped route get
        /// empty exchange and route values, and nothing is queued for them. mailMessage is only
        /// supplied for MAIL requests coming from SendEmail.
        /// </summary>
        public static void HandleESBRequest(string channelID, string message, RequestType type, Connection clientConnection,Aspen.ixreRio.Message.MailMessage mailMessage=null)
        {
            try
            {
                string exchange;
                string route;
                switch(type)
                {
                    case RequestType.ESB:
                        exchange = clientConnection.ServiceExchange;
                        route = clientConnection.ServiceRoute;
                        break;
                    case RequestType.LOOKUP:
                        exchange = clientConnection.LookUpExchange;
                        route = clientConnection.LookUpRoute;
                        break;
                    case RequestType.UNREGISTER_APP:
                        exchange = clientConnection.AppRegistryExchange;
                        route = clientConnection.AppRegistryRoute;
                        break;
                    case RequestType.MAIL:
                        exchange = clientConnection.MailExchange;
                        route = clientConnection.MailRoute;
                        break;
                    case RequestType.SHARE:
                        exchange = clientConnection.ShareExchange;
                        route = clientConnection.ShareRoute;
                        break;
                    default:
                        exchange = string.Empty;
                        route = string.Empty;
                        break;
                }
                // Logging is keyed by application session, so connections without one are not
                // logged here. The message text is added to the log only when it is not empty.
                if(!string.IsNullOrEmpty(clientConnection.AppSessionID))
                {
                    if (string.IsNullOrEmpty(message))
                    {
                        Logger.WriteString(clientConnection.AppSessionID, "HandleESBRequest----RequesType:"+type+" Exchange:" + exchange + " Route:" + route, false);
                        logger.Debug(clientConnection.AppSessionID + " HandleESBRequest----RequesType:" + type + " Exchange:" + exchange + " Route:" + route);

                    }
                    else
                    {
                        Logger.WriteString(clientConnection.AppSessionID, "HandleESBRequest----RequesType:" + type + " Exchange:" + exchange + " Route:" + route + " Message:" + message, false);
                        logger.Debug(clientConnection.AppSessionID + " HandleESBRequest----RequesType:" + type + " Exchange:" + exchange + " Route:" + route + " Message:" + message);
                    }
                }
               
                if (!String.IsNullOrEmpty(exchange) && !String.IsNullOrEmpty(route) )
                {
                    // Needs a live ClientSession, because its identity key and remote end point
                    // are read here; a failure is caught and logged below.
                    esbClient.AddRequest(clientConnection.AppSessionID,type, clientConnection.ClientSession.IdentityKey, channelID,exchange, route, message, clientConnection.UserID,mailMessage, clientConnection.ClientSession.RemoteEndPoint.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.WriteString(clientConnection.AppSessionID, "Exception on HandleESBRequest with error message:" + ex.Message, true);
            }
        }
        /// <summary>
        /// Returns the application session IDs for all stored users of an app, each derived from
        /// the session GUID and user name. The list is empty if the store returns nothing.
        /// </summary>
        public static List<string> GetUserAppSessionIDsInDataBase(string appId)
        {
            List<string> idList = new List<string>();

            string user;
            string sessionId;
            List<Session> sessions = Extention.Persistence.GetAllUser(appId);
            if (sessions == null || sessions.Count <= 0)
            {
                Logger.WriteString(appId, "No clients info return from database", true);
                return idList;
            }
            foreach (var session in sessions)
            {
                user = session.UserName;
                sessionId = session.ID.ToString();

                idList.Add(Extention.EncryptData(sessionId, user));
            }
            return idList;
        }

        /// <summary>
        /// Same derivation as GetUserAppSessionIDsInDataBase, but mapped to user names.
        /// Dictionary.Add throws if two sessions produce the same ID, and that exception is not
        /// caught here.
        /// </summary>
        public static Dictionary<string, string> GetAllUserAppSessionIDNameInDataBase(string appId)
        {
            Dictionary<string, string> idList = new Dictionary<string, string>();

            string user;
            string sessionId;
            List<Session> sessions = Extention.Persistence.GetAllUser(appId);
            if (sessions == null || sessions.Count <= 0)
            {
                Logger.WriteString(appId, "No clients info return from database", true);
                return idList;
            }
            foreach (var session in sessions)
            {
                user = session.UserName;
                sessionId = session.ID.ToString();

                idList.Add(Extention.EncryptData(sessionId, user),user);
            }
            return idList;
        }

        /// <summary>
        /// Queues a session-termination request on a fixed exchange and route. The message, user,
        /// mail and end point are left empty, and only the type, connection key and channel
        /// identify the session.
        /// </summary>
        public static void NotifyClientSessionEnd(RequestType type, Connection con)
        {
            string appSessionID = con.AppSessionID;
            Logger.WriteString(appSessionID, "Send ESB Session End Info with type:" + type + " exchange:"
                                        + "aspen.ixreRio.service.exchange" + " route:"
                                        + "service.user.session.termination"
                                        + " connectionKey:" + con.ClientSession.IdentityKey
                                        + " and channelID:" + con.ChannelID, false);
            esbClient.AddRequest(appSessionID,type,con.ClientSession.IdentityKey, con.ChannelID, "aspen.ixreRio.service.exchange", "service.user.session.termination", "", "", null, "");
        }
        /// <summary>
        /// Sends the same fixed termination request as NotifyClientSessionEnd for each orphaned
        /// resource, using ADAPTER_NO_USER as the reason. Null or empty input does nothing.
        /// </summary>
        public static void ReleaseResources(List<ResourceHistory> removeSources)
        {
            if(removeSources!=null && removeSources.Count>0)
            {
                foreach(ResourceHistory history in removeSources)
                {
                    esbClient.AddRequest(history.SessionID,RequestType.ADAPTER_NO_USER,history.ConnectionKey, history.ChannelID, "aspen.ixreRio.service.exchange",
                            "service.user.session.termination", "", "", null, "");
                    Logger.WriteString("WebSocketAppLog", "Send ESB Session End Info with type:" + RequestType.ADAPTER_NO_USER + " exchange:"
                                        + "aspen.ixreRio.service.exchange" + " route:"
                                        + "service.user.session.termination"
                                        + " connectionKey:" + history.ConnectionKey
                                        + " and channelID:" + history.ChannelID
                                        + " and appSessionID:" + history.SessionID
                                        + " and userName:" + history.UserName, false);
                }
            }
        }
        /// <summary>
        /// Deletes each history row by its CombinedID, which has the form "appSessionID:channelID"
        /// as written in HandleReceiveESBMessage.
        /// </summary>
        public static void RemoveHistoryRecords(List<ResourceHistory> removeSources)
        {
            if (removeSources != null && removeSources.Count > 0)
            {
                foreach (ResourceHistory history in removeSources)
                {
                    Extention.Persistence.RemoveHistoryRecord(history.CombinedID);
                }
            }
        }

        /// <summary>
        /// Stops the timer before shutting down the worker, so no heartbeat uses a worker that is
        /// shutting down, and closes the bus client last. The null checks let this run even if
        /// initialization never ran or failed partway.
        /// </summary>
        public static void TerminateESBClient()
        {
            try
            {
                if (statusTimer != null)
                {
                    statusTimer.Dispose();
                }
                if (adminWorker != null)
                {
                    adminWorker.shutdown();
                }
                if (esbClient != null)
                {
                    esbClient.terminate();
                }
            }
            catch (System.Exception ex)
            {
                Logger.WriteString("WebSocketAppLog", "TerminateESBClient on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") 
                                            + " with error message:" + ex.Message, true);
            }
        }

        /// <summary>
        /// Splits on ':' into the connection key and channel. "k1:c2" gives ("k1","c2"), "k1" gives
        /// ("k1",""), "a:b:c" gives ("a","b") with the rest ignored, and null or empty gives two
        /// empty strings.
        /// </summary>
        public static void ParseCorrelationID(string correlationID, out string connectionID, out string channelID)
        {
            connectionID = string.Empty;
            channelID = string.Empty;
            if (string.IsNullOrEmpty(correlationID))
            {
                return;
            }
            string[] str = correlationID.Split(':');
            if (str.Length == 1)
            {
                connectionID = str[0];
                return;
            }
            else if (str.Length > 1)
            {
                connectionID = str[0];
                channelID = str[1];
            }
        }

        /// <summary>
        /// Only messages whose text contains both "Bind" and "Successful" are deserialized. Type
        /// and Message are read from the JSON object when it has a "Type" key, and parse or cast
        /// errors leave both outputs empty. A null message throws at Contains.
        /// </summary>
        public static void CheckMessageTypeStatus(string message, out string type,out string status)
        {
            type = string.Empty;
            status = string.Empty;

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            if (message.Contains("Bind") || message.Contains("UnBind"))
            {
                if (message.Contains("Successful"))
                {
                    try
                    {
                        Dictionary<string, object> dict = (Dictionary<string, object>)serializer.DeserializeObject(message);
                        if (dict.ContainsKey("Type"))
                        {
                            type = (string)dict["Type"];
                            status = (string)dict["Message"];
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Case-sensitive test that matches both the "largemessage" and "largemessageend" headers.
        /// </summary>
        public static bool IsLargeMessage(string message)
        {
            return (message.IndexOf("largemessage") >= 0);
        }

        /// <summary>
        /// Expects "header:channel:slice". The slice starts after the second colon, so it may
        /// itself contain colons. For example, "largemessage:7:a:b" gives header "largemessage",
        /// channel "7" and slice "a:b" (index 12+1+2=15). With an empty channel,
        /// "largemessageend::xy" gives index 15+2=17, which is "xy". Input with fewer than two
        /// colons still returns true, with all outputs empty.
        /// </summary>
        public static bool ParseLargeMessage(string largeMessage, out string header, out string channelID, out string messageSlice)
        {
            header = string.Empty;
            channelID = string.Empty;
            messageSlice = string.Empty;

            try
            {
                string[] strings = largeMessage.Split(':');
                if (strings.Count() >= 3)
                {
                    header = strings[0];
                    channelID = strings[1];
                    int index = 0;
                    if (string.IsNullOrEmpty(channelID))
                    {
                        index = header.Length + 2;
                    }
                    else
                    {
                        index = header.Length + channelID.Length + 2;
                    }
                    messageSlice = largeMessage.Substring(index);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Rebuilds a message from slices sent on one session and channel. It returns the whole
        /// text when the "largemessageend" slice arrives and an empty string otherwise. For
        /// example, slices "ab", "cd" and then an end slice "ef" give "", "" and "abcdef".
        /// </summary>
        public static string HandleLargeMessage(string message, WebSocketSession session)
        {
            string key;
            string oldMessage = string.Empty;
            string header;
            string channelID;
            string messageSlice;

            if (!ParseLargeMessage(message, out header, out channelID, out messageSlice))
            {
                return string.Empty;
            }
            try
            {
                key = session.IdentityKey + ":" + channelID;

                // Taking the buffer out before re-adding it means a completed message leaves no
                // entry behind. On a missing key oldMessage is null, and concatenation treats that
                // as empty.
                largeMessageCollection.TryRemove(key, out oldMessage);
                string newMessage = oldMessage + messageSlice;

                if (header == "largemessageend")
                {
                    return newMessage;
                }

                largeMessageCollection.AddOrUpdate(key, newMessage,
                                                    (string existingKey, string existingMessage) => newMessage);
            }
            catch
            {
            }

            return string.Empty;
        }
        /// <summary>
        /// Removes every buffer whose key contains the given text. Callers pass the session
        /// identity key, which starts each key. ConcurrentDictionary allows removal while it is
        /// being enumerated.
        /// </summary>
        public static void RemoveAllLargeMessage(string sessionID)
        {
            try
            {
                string value;
                foreach (var item in largeMessageCollection)
                {
                    if (item.Key.Contains(sessionID))
                    {
                        largeMessageCollection.TryRemove(item.Key, out value);
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Writes the user name onto each adapter whose binding ID equals a user's bound ID. Empty
        /// IDs never match, and if several users share an ID the last one in the list wins. Cost
        /// grows as adapters times users.
        /// </summary>
        public static void AddUserToAdapterInfoList(List<UserBoundInfo> userInfoList,List<AdapterInfo> adaptersInfoList)
        {
            foreach (AdapterInfo adapterInfo in adaptersInfoList)
            {
                foreach (UserBoundInfo userBoundInfo in userInfoList)
                {
                    if (!string.IsNullOrEmpty(adapterInfo.bindingId) && !string.IsNullOrEmpty(userBoundInfo.BoundId))
                    {
                        if (adapterInfo.bindingId == userBoundInfo.BoundId)
                        {
                            adapterInfo.userName = userBoundInfo.UserName;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds the full admin snapshot for users in the admin group and sends it. The snapshot
        /// is also saved as PrevAdminData, and the connection is marked as being on the admin page.
        /// </summary>
        public static void GetAdminPageInfo(Connection con)
        {
            if (!con.userInAdminGroup)
            {
                 Logger.WriteString(con.AppSessionID, "user is not in admin group", false);
                return;
            }
            List<UserBoundInfo> userBoundInfoList = new List<UserBoundInfo>();
            TotalAdapterInfo totalAdapterInfo = new TotalAdapterInfo();
            ResourceStatusInfo resourceStatusInfo = new ResourceStatusInfo();
            List<AdapterInfo> adaptersInfoList = new List<AdapterInfo>();
            Dictionary<string, AdminSessionInfo> allUserSessions = new Dictionary<string, AdminSessionInfo>();
            try
            {
                // starts the admin client again if it failed before
                adminData.startAdmin();
                con.onAdminPage = true;
                totalAdapterInfo = adminData.GetTotalAdapterInfo(con.AppSessionID);
                resourceStatusInfo = adminData.GetResourceStatus(con.AppSessionID);
                // The same allUserSessions dictionary is passed here and to GetAllUserStatus.
                adaptersInfoList = adminData.GetAdaptersInfoList(con.AppSessionID, allUserSessions);

                userBoundInfoList = ConnectionPool.GetAllUserStatus("GetAdminPageInfo", allUserSessions, con.AppSessionID);

                AddUserToAdapterInfoList(userBoundInfoList, adaptersInfoList);
                adminData.PrevAdminData.PreUserBoundInfoList = userBoundInfoList;
                adminData.PrevAdminData.PreTotalAdapterInfo = totalAdapterInfo;
                adminData.PrevAdminData.PreResourceStatusInfo = resourceStatusInfo;
                adminData.PrevAdminData.PreAdapterInfo = adaptersInfoList;

                AdminPageInfo adminPageInfo = new AdminPageInfo();
                adminPageInfo.userBoundInfoList = userBoundInfoList;
                adminPageInfo.totalAdapterInfo = totalAdapterInfo;
                adminPageInfo.resourceStatusInfo = resourceStatusInfo;
                adminPageInfo.adapterInfoList = adaptersInfoList;
                ResponseAllStatus response = new ResponseAllStatus()
                {
                    Command = "GetAdminPageInfo",
                    Type = "Message",
                    adminPageInfoCollection = adminPageInfo
                };
                con.SendResponseToClientOnObject(response);
            }
            catch (Exception ex)
            {
                Logger.WriteString(con.AppSessionID, "Error on GetAdminPageInfo and error message:" + ex.Message, true);
            }
        }

        /// <summary>
        /// Periodic version of GetAdminPageInfo. It skips the admin-group check and startAdmin, and
        /// sends nothing unless every part is present. On an incomplete result the previous
        /// snapshot in PrevAdminData stays as it is.
        /// </summary>
        public static void RefreshAdminPageInfo(Connection con)
        {
            List<UserBoundInfo> userBoundInfoList = new List<UserBoundInfo>();
            TotalAdapterInfo totalAdapterInfo = new TotalAdapterInfo();
            ResourceStatusInfo resourceStatusInfo = new ResourceStatusInfo();
            List<AdapterInfo> adaptersInfoList = new List<AdapterInfo>();
            Dictionary<string, AdminSessionInfo> allUserSessions = new Dictionary<string, AdminSessionInfo>();
            try
            {
                totalAdapterInfo = adminData.GetTotalAdapterInfo(con.AppSessionID);
                resourceStatusInfo = adminData.GetResourceStatus(con.AppSessionID);
                adaptersInfoList = adminData.GetAdaptersInfoList(con.AppSessionID,allUserSessions);

                userBoundInfoList = ConnectionPool.GetAllUserStatus("RefreshAdminPageInfo", allUserSessions, con.AppSessionID);

                AddUserToAdapterInfoList(userBoundInfoList, adaptersInfoList);

                if(userBoundInfoList.Count<1 ||
                    totalAdapterInfo ==null ||
                    resourceStatusInfo==null ||
                    adaptersInfoList.Count <1)
                {
                    return;
                }
                adminData.PrevAdminData.PreUserBoundInfoList = userBoundInfoList;
                adminData.PrevAdminData.PreTotalAdapterInfo = totalAdapterInfo;
                adminData.PrevAdminData.PreResourceStatusInfo = resourceStatusInfo;
                adminData.PrevAdminData.PreAdapterInfo = adaptersInfoList;

                AdminPageInfo adminPageInfo = new AdminPageInfo();
                adminPageInfo.userBoundInfoList = userBoundInfoList;
                adminPageInfo.totalAdapterInfo = totalAdapterInfo;
                adminPageInfo.resourceStatusInfo = resourceStatusInfo;
                adminPageInfo.adapterInfoList = adaptersInfoList;
                ResponseAllStatus response = new ResponseAllStatus()
                {
                    Command = "RefreshAdminPageInfo",
                    Type = "Message",
                    adminPageInfoCollection = adminPageInfo
                };
                con.SendResponseToClientOnObject(response);
            }
            catch (Exception ex)
            {
                Logger.WriteString(con.AppSessionID, "Error on GetAdminPageInfo and error message:" + ex.Message, true);
            }
        }

        /// <summary>
        /// Marks the pooled connection for this session as disconnected and stores it back in the
        /// pool. The close reason is logged whether or not a connection was found.
        /// </summary>
        public static void ChangeDisconnectFlag(WebSocketSession session,string reason)
        {
            Connection con = ConnectionPool.GetClientConnectionByConnectionKey(session.IdentityKey);
            try
            {
                if(con !=null)
                 {
                     con.isDisconnect = true;
                     ConnectionPool.AddOrUpdateConnection(con);
                 }
            }
            catch
            {
            }
            Logger.WriteString(ConnectionPool.GetAppSessionIDByKey(session.IdentityKey), session.IdentityKey + "(" +
                  DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ") ----- Session close on "
                + " reason" + reason + " \n", false);
        }
        /// <summary>
        /// Ends the application session after a disconnect the server did not expect. It clears
        /// buffers, flags the connection, sends the termination request, checks the license back
        /// in, deletes the stored user and drops the connection from the pool. It sends no message
        /// to the client and does not close the socket.
        /// </summary>
        public static void LogoutUserOnUnknownDisconnected(RequestType type, Connection connection)
        {
            try
            {
                Logger.WriteString(connection.AppSessionID, "Logout on unknown connection disconnected.", false);

                RemoveAllLargeMessage(connection.ClientSession.IdentityKey);

                // The flags are set before the termination request is queued, so other code that
                // checks them sees the session as ended.
                connection.IsAppSessionEnd = true;
                connection.isClearResource = true;
                NotifyClientSessionEnd(type, connection);

                Extention.License.CheckInUserLicense(connection);
                Extention.Persistence.DeleteUserFromDB(connection);

                ConnectionPool.RemoveConnection(connection);
            }
            catch (Exception ex)
            {
                Logger.WriteString(connection.AppSessionID, connection.ClientSession.IdentityKey + "(" +
                  DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ") ----- "
                + "exception on conncetion disconnected logout with error message:" + ex.Message + " \n", true);
            }
        }
        /// <summary>
        /// Handles a lookup reply: the XML is converted to JSON and routed by correlation ID. If
        /// parsing fails, the empty document and message are still used, so no routes are found and
        /// an empty LookUp reply is sent.
        /// </summary>
        public static void HandleReceiveLookUpMessage(ReceiveItem item)
        {
            string message = string.Empty;
            string connectionID = string.Empty;
            string channelID = string.Empty;
            XmlDocument doc = new XmlDocument();
            try
            {
                ParseCorrelationID(item.CorrelationID, out connectionID, out channelID);

                doc.LoadXml(item.Message);
                message = JsonConvert.SerializeXmlNode(doc);
            }
            catch (Exception ex)
            {
                Logger.WriteString(ConnectionPool.GetAppSessionIDByKey(connectionID), "exception on HandleReceiveLookUpMessage with error message:" + ex.Message, true);
            }

            Connection clientCon;
            if ((clientCon=ConnectionPool.GetClientConnectionByConnectionKey(connectionID)) != null)
            {
                // Every lookup reply also refreshes the mail route on the connection and in the
                // static mailExchange and mailRoute.
                GetMailExchangeRoute(doc, clientCon);

                // A pending "LoadFile" request waits for the share-service route: the saved
                // RequestMessage is forwarded as a SHARE request, and no lookup reply goes to the
                // client.
                if (clientCon.RequestCommand == "LoadFile")
                {
                    GetShareServiceExchangeRoute(doc, clientCon);
                    HandleESBRequest(clientCon.ChannelID, clientCon.RequestMessage, RequestType.SHARE, clientCon);
                    return;
                }
                clientCon.SendResponseToClient(new ResponseMessage()
                {
                    Command = "LookUp",
                    Type = "Message",
                    Message = message,
                    ChannelID = channelID
                });
                return;
            }
            // Connections kept in the mail pool use the lookup only to find the mail route, then
            // send the membership request.
            if((clientCon=ConnectionPool.GetMailConnectionByConnectionKey(connectionID)) !=null)
            {
                GetMailExchangeRoute(doc, clientCon);
                HandleMemberShipRequest(clientCon);
            }
        }

        /// <summary>
        /// Finds history entries for resources whose sessions are gone, sends termination for each,
        /// then deletes their rows. If releasing throws, the deletion step is skipped and the rows
        /// remain for the next check.
        /// </summary>
        public static void CheckUnReleaseResource()
        {
            List<ResourceHistory> removeSources = new List<ResourceHistory>();
            try
            {
                removeSources=ConnectionPool.FindRemoveResources();
                ReleaseResources(removeSources);
                RemoveHistoryRecords(removeSources);
            }
            catch (Exception ex)
            {
                Logger.WriteString("WebSocketAppLog", "exception on CheckUnReleaseResource with error message:" + ex.Message, true);
            }
        }
        /// <summary>
        /// Forwards a bus reply to its client as an "ESB" response, then records successful Bind
        /// results and deletes records on successful UnBind. Decoding or cast failures leave the
        /// message empty, and it is still forwarded.
        /// </summary>
        public static void HandleReceiveESBMessage(ReceiveItem item)
        {
            string connectionID;
            string channelID;
            string message = string.Empty;

            ParseCorrelationID(item.CorrelationID, out connectionID,out channelID);
            try
            {
                AspenMessage aspenMessage = GetAspenMessage(item.Message);

                WebsocketMessage wsMessage = (WebsocketMessage)aspenMessage;

                message = wsMessage.JsonMessage;
            }
            catch(Exception ex)
            {
                Logger.WriteString(ConnectionPool.GetAppSessionIDByKey(connectionID), "exception on HandleReceiveESBMessage with error message:" + ex.Message, true);
            }

            Connection clientCon = ConnectionPool.GetClientConnectionByConnectionKey(connectionID);
            if (clientCon != null)
            {
                clientCon.SendResponseToClient(new ResponseMessage()
                {
                    Command = "ESB",
                    Type = "Message",
                    Message = message,
                    ChannelID = channelID
                });

            }

            string type;
            string status;
            string appSessionID = string.Empty;
            string userName = string.Empty;
            CheckMessageTypeStatus(message, out type, out status);
            if (clientCon != null)
            {
                appSessionID = clientCon.AppSessionID;
                userName = clientCon.UserID;
            }
            // Uses the same "appSessionID:channelID" form as ResourceHistory.CombinedID, so an
            // UnBind removes exactly the row its Bind created.
            string combinedID = appSessionID + ":" + channelID;

            if (type =="Bind" && status=="Successful") 
            {
                if (!string.IsNullOrEmpty(appSessionID))
                {
                    ResourceHistory history = new ResourceHistory();
                    history.CombinedID = combinedID;
                    history.SessionID = appSessionID;
                    history.ConnectionKey = connectionID;
                    history.ChannelID = channelID;
                    history.UserName = userName;
                    history.DateTime = DateTime.Now;
                    Extention.Persistence.AddHistoryRecord(history);
                }
                else
                {
                    Logger.WriteString("WebSocketAppLog", "no appSessionID in HandleReceiveESBMessage when add history record", false);

                }
            }
            else if(type =="UnBind" && status =="Successful")
            {
                if (!string.IsNullOrEmpty(appSessionID))
                {
                    Extention.Persistence.RemoveHistoryRecord(combinedID);
                }
                else
                {
                    Logger.WriteString("WebSocketAppLog", "no appSessionID in HandleReceiveESBMessage when remove history record.", false);

                }
            }
        }

        /// <summary>
        /// Sends shared file content to the client base64-encoded. The text "Error" is sent instead
        /// when decoding fails or the status is not Successful. The reply echoes the connection's
        /// saved RequestCommand and RequestMessage as its Command and Type.
        /// </summary>
        public static void HandleShareFileDownloadMessage(ReceiveItem item)
        {
            string connectionID;
            string channelID;
            string result = "Error";

            ParseCorrelationID(item.CorrelationID, out connectionID, out channelID);
            try
            {
                AspenMessage aspenMessage = GetAspenMessage(item.Message);

                GetSharedDataResultsMessage sharedFileDataMessage = (GetSharedDataResultsMessage)aspenMessage;
                if(sharedFileDataMessage.GetSharedDataStatusIndicator==GetSharedDataStatusIndicator.Successful)
                {
                     result = Convert.ToBase64String(sharedFileDataMessage.FileContent);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteString(ConnectionPool.GetAppSessionIDByKey(connectionID), "exception on HandleShareFileDownloadMessage with error message:" + ex.Message, true);
            }

            Connection clientCon = ConnectionPool.GetClientConnectionByConnectionKey(connectionID);
            if(clientCon !=null)
            {
                clientCon.SendResponseToClient(new ResponseMessage()
                {
                    Command = clientCon.RequestCommand,
                    Type =clientCon.RequestMessage,
                    Message = result,
                    ChannelID = channelID

                });
            }
        }

        /// <summary>
        /// Full logout: the same cleanup as LogoutUserOnUnknownDisconnected, plus a notice to the
        /// client through RemoveClient and closing the socket. The socket is closed last, so the
        /// notice is sent first.
        /// </summary>
        public static void LogoutUser(string command, RequestType type, Connection connection)
        {
            try
            {
               
                Logger.WriteString(connection.AppSessionID, "client logout with type:" + type, false);

                RemoveAllLargeMessage(connection.ClientSession.IdentityKey);

                connection.IsAppSessionEnd = true;
                connection.isClearResource = true;

                NotifyClientSessionEnd(type, connection);
                
                Extention.License.CheckInUserLicense(connection);
                Extention.Persistence.DeleteUserFromDB(connection);

                RemoveClient(command, connection);

                connection.ClientSession.Close();
            }
            catch (Exception ex)
            {
                Logger.WriteString(connection.AppSessionID, connection.ClientSession.IdentityKey + "(" +
                  DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ") ----- "
                + "exception on logout with error message:" + ex.ToString() + " \n", true);
            }
        }
        /// <summary>
        /// The message text is used as the command, type and body of the notice, and then as the
        /// logout command.
        /// </summary>
        public static void EndSessionOnIdleTimeout(Connection connection, string message)
        {
            if (connection == null || connection.ClientSession == null)
            {
                Logger.WriteString("WebSocketAppLog", "clientConnection or ClientSession is null in EndSessionOnIdleTimeout on " + message, true);
                return;
            }
            connection.SendResponseToClient(new ResponseMessage()
            {
                Command = message,
                Type = message,
                Message = message,
                ChannelID = ""
            });
            Logger.WriteString(connection.AppSessionID, message + ", this user will be remove from web socket on time:("
                        + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ")", false);
            LogoutUser(message, RequestType.CLIENT_TIMEOUT, connection);
        }

        /// <summary>
        /// Emails the admins about the access request, then deletes the user from the store and
        /// removes the mail connection from its pool.
        /// </summary>
        public static void HandleMemberShipRequest(Connection con)
        {
            SendMailToAdmins(con);

            Extention.Persistence.DeleteUserFromDB(con);
            ConnectionPool.RemoveMailConnection(con);
        }

        /// <summary>
        /// Removes the connection from the pool first. A notice is sent only when the connection
        /// has a UserID.
        /// </summary>
        private static void RemoveClient(string command, Connection connection)
        {
            ConnectionPool.RemoveConnection(connection);
            if (connection != null && !String.IsNullOrEmpty(connection.UserID))
            {
                connection.SendResponseToClient(new ResponseMessage()
                {
                    Command = command,
                    Type = "Message",
                    Message = "Client connection will been terminated",
                    ChannelID = connection.ChannelID

                });
                Logger.WriteString(connection.AppSessionID, "Client with AppSesionid:" + connection.UserID + " has been removed from web socket", false);
                
            }
        }

        /// <summary>
        /// Builds a new decoder each call from the ParentId app setting and returns its decoded
        /// result. Callers cast the result to the message type they expect.
        /// </summary>
        private static AspenMessage GetAspenMessage(string message)
        {
            string parentID = ConfigurationManager.AppSettings["ParentId"];
            MessageUtility messageUtility = new MessageUtility(parentID);
            AspenMessage aspenMessage = messageUtility.decode(message);

            return aspenMessage;
        }

        /// <summary>
        /// Finds the first LookupResult element in the message namespace whose "q1:name" child is
        /// "MailService", and copies its exchange and route. Child lookup uses the qualified name,
        /// so the replies must use the q1 prefix. A missing child throws, and the exception is
        /// swallowed, which ends the search.
        /// </summary>
        private static void GetMailExchangeRoute(XmlDocument doc,Connection con)
        {
            try
            {
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("ns", "http://www.belnelia.com/messages");
                XmlNodeList nodes = doc.SelectNodes("//ns:LookupResult", nsmgr);

                foreach (XmlNode node in nodes)
                {
                    if (node["q1:name"].InnerText == "MailService")
                    {
                        mailExchange = con.MailExchange = node["q1:exchange"].InnerText;
                        mailRoute = con.MailRoute = node["q1:route"].InnerText;

                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same search as GetMailExchangeRoute, but for "ShareService"; only the connection is
        /// updated.
        /// </summary>
        private static void GetShareServiceExchangeRoute(XmlDocument doc, Connection con)
        {
            try
            {
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("ns", "http://www.belnelia.com/messages");
                XmlNodeList nodes = doc.SelectNodes("//ns:LookupResult", nsmgr);

                foreach (XmlNode node in nodes)
                {
                    if (node["q1:name"].InnerText == "ShareService")
                    {
                        con.ShareExchange = node["q1:exchange"].InnerText;
                        con.ShareRoute = node["q1:route"].InnerText;
                        Logger.WriteString(con.AppSessionID, "GetShareServiceExchangeRoute (" +
                                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ")"
                                    + "------ shareExchange:"+con.ShareExchange+" ShareRoute:"+con.ShareRoute, false);

                        break;
                    }
                }
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Does nothing until a lookup has set the connection's mail route. Each admin or admin
        /// group gets one email. The requesting user is copied only on the first, because ccUser is
        /// cleared after the first send.
        /// </summary>
        private static void SendMailToAdmins(Connection con)
        {
            if (string.IsNullOrEmpty(con.MailExchange) || string.IsNullOrEmpty(con.MailRoute))
            {
                return;
            }
            string serverName = GetServerName();
            IList<User> adminList;
            string ADDomainName;
            string userDisplayName;
            string userEmail;
            bool ccUser = true;
            
            try
            {
                adminList = Extention.WebSocketAuthorization.GetAdmins();
            }
            catch(Exception ex)
            {
                 Logger.WriteString(con.AppSessionID, "Exception to retrieve admin info on error message:" + 
                            ex.Message, true);
                return;
            }

            if (adminList != null && adminList.Count > 0)
            {
                if (Extention.WebSocketAuthorization.GetUserInfo(con,out ADDomainName, out userDisplayName,out userEmail))
                {
                    foreach (var user in adminList)
                    {
                        SendEmail(con, serverName, userDisplayName, userEmail, user, ccUser);
                        ccUser = false;
                    }
                }              
            }
        }

        /// <summary>
        /// A null admin name falls back to "Admins". The image source "cid:companylogo" refers to
        /// the attachment ContentID set in SendEmail.
        /// </summary>
        private static string CreateEmailBody(string adminName, string userName, string serverName)
        {
            if (adminName == null)
                adminName = "Admins";
            string nameString ="<body style='background-color:#f1f1f1;padding-left:18px;padding-top:35px'> ";
            nameString += "<table style='width:681px;height:361px;background-color:white;margin-left:10px; margin-top:20px; border-bottom: 3px solid #0088cd' cellpadding='0' cellspacing='0'>";
            nameString += "<tr><td style ='width:70px;height:24px;padding-left:18px'><img src='cid:companylogo' alt='img'/> ";
            nameString += "</td><td style='font:normal 12px Calibri, sans-serif; color: #aaaaaa; padding-left: 3px; vertical-align: top'>";
            nameString += "BelneLia's Web-Based User Interface</td></tr><tr><td></td><td>";
            nameString +="<div style='font-family:Calibri;color:#000000;font-size:16px;margin:32px 88px 88px 8px'><p>Dear " + adminName + ",</p>";
            nameString +="<p>" + userName + " has requested access to the " + serverName + "<br />server. </p>";
            nameString +="<p>To grant access go to the ixreRio administration application and add<br />";
            nameString += "this user to ixreRio Members role. To do this now, click <a href='http://" + serverName + "/ixreRio.html#Admin'><span ";
            nameString +="style='color:#0087cd;'>here</span></a>.</p><p>Best Regards,<br />ixreRio</p></div></td></tr>";
            nameString +="</table></body>";

            return nameString;
        }

        /// <summary>
        /// Returns the host name with the machine's domain appended unless already present. For
        /// example, host "web01" in domain "corp.local" gives "web01.corp.local". An empty domain
        /// leaves the host name unchanged, because Contains("") is true. On failure the result is
        /// the value reached so far, which may be empty.
        /// </summary>
        private static string GetServerName()
        {
            string domainName;
            string serverName = string.Empty;
            try
            {
                domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                serverName = System.Net.Dns.GetHostName();
                if (!serverName.Contains(domainName))
                {
                    serverName = serverName + "." + domainName;
                }
            }
            catch
            {
            }

            return serverName;
        }

        /// <summary>
        /// Fetches the logo from the local web server for every email, with no proxy and default
        /// credentials. If the fetch fails, this email is skipped.
        /// </summary>
        private static void SendEmail(Connection con,string serverName,string userDisplayName,string userEmail,User admin,bool ccUser)
        {
            byte[] imageBlob;
            
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.Proxy = null;
                    webClient.UseDefaultCredentials = true;
                    imageBlob = webClient.DownloadData("http://localhost/ixreRioCore/images/ixreRiologo_blue.png");
                }
            }
            catch(Exception ex)
            {
                Logger.WriteString(con.AppSessionID, "fail to get image for email with error message:" + ex.Message, true);
                return;
            }

            Aspen.ixreRio.Message.MailAttachment attachment = new Aspen.ixreRio.Message.MailAttachment();
            attachment.Name = "companylogo";
            attachment.Data = imageBlob;
            attachment.ContentID = "companylogo";

            Aspen.ixreRio.Message.MailMessage eMail = new Aspen.ixreRio.Message.MailMessage();
            eMail.Attachments = new Aspen.ixreRio.Message.MailAttachment[] { attachment };
            eMail.IsBodyHtml = true;
            eMail.From = "";
            // Group entries are addressed by account name and individuals by email. If neither
            // applies, To is never set.
            if (admin.IsGroup!=null && admin.IsGroup.Value)
            {
                eMail.To = admin.Account;
                Logger.WriteString(con.AppSessionID, "request email has been sent to Group:" + admin.Account, false);
            }
            else if(!string.IsNullOrEmpty(admin.Email))
            {
                eMail.To = admin.Email;
                Logger.WriteString(con.AppSessionID, "request email has been sent to individaul"+ admin.DisplayName +" with email address:"+ admin.Email, false);
            }
            if (ccUser==true)
            {
                eMail.CC = userEmail;
            }
            else
            {
                eMail.CC = "";
            }

            eMail.Body = CreateEmailBody(admin.GivenName, userDisplayName, serverName);
            eMail.Subject = (userDisplayName + " has requested access to " + serverName);
            // Sent as a MAIL request with empty channel and message, so the connection's
            // MailExchange and MailRoute route it.
            HandleESBRequest("", "", RequestType.MAIL, con, eMail);
        }
     }
}
