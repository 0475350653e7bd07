/*
 * Keeps the server's live WebSocket clients in memory and ties each socket to an application
 * session. GetOrAddConnectionOnRequest handles incoming requests in one of three ways: it reuses
 * the entry keyed by the socket's IdentityKey, moves the existing entry for the same application
 * session onto a new socket, or validates and stores a new one. Mail requests go to a separate
 * dictionary. Timer methods scan the pool to end idle or unlicensed sessions and to release
 * database sessions that have no live connection, and the stop handler logs every user out. All
 * methods share the static dictionaries below, so they can run while requests are being handled.
 */
using ObviVo.Entities;
using ObviVo.Objects;
using ObviVo.Utilities;
using SuperWebSocket;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using static ObviVo.Utilities.Utility;

namespace ObviVo.WebSocket
{
    public static class ConnectionPool
    {
        /// <summary>
        /// Connections list, the key is the client session ID (its IdentityKey), the value is the connection of client
        /// </summary>
        public static ConcurrentDictionary<string, Connection> connections = new ConcurrentDictionary<string, Connection>();
        /// <summary>
        /// Connections list for mail requests, the key is the client session ID (its IdentityKey), the value is the connection of client
        /// </summary>
        public static ConcurrentDictionary<string, Connection> connectionsOnMail = new ConcurrentDictionary<string, Connection>();

        /// <summary>
        /// Holds socket keys of connections that ChangeConnection moved onto another browser
        /// socket, with the old key as both key and value. IsReopen consumes an entry the first
        /// time it is asked about that key.
        /// </summary>
        public static ConcurrentDictionary<string, string> oldConnectionKeyOnBrowserReopen = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// on timer to check the connection
        /// </summary>
        public static void LoopConnectionOnTimer()
        {
            List<Connection> loopConnections = new List<Connection>();
            // Idle timeout is switched off when the Timeout setting is missing, empty or "0"; only
            // its presence is tested here, not its value.
            if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["Timeout"]) || ConfigurationManager.AppSettings["Timeout"] == "0")
            {//Timeout attribute not exist in Config file, default value 0, do not handle Authorization timeout
                return;
            }
            try
            {
                foreach (KeyValuePair<string, Connection> item in connections)
                {
                    // Each timer tick adds idle time to every connection. The request paths call
                    // ResetIdleTime, so only clients that send nothing for enough ticks reach the
                    // timeout.
                    item.Value.AddIdleTime();
                    if (item.Value.IdleTimeout())
                    {
                        loopConnections.Add(item.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteString("WebSocketAppLog", "timer exception on loop the connections on LoopConnectionOnTimer on message:" + ex.Message, true);
            }

            // Sessions are ended in a second pass over the collected list. If the scan throws, the
            // exception is logged and the connections already collected are still ended. A single
            // try covers this whole pass, so an exception from one client skips the clients after
            // it.
            try
            {
                foreach (Connection client in loopConnections)
                {
                    ObviVo.Utilities.Utility.EndSessionOnIdleTimeout(client, "TimeOut");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteString("WebSocketAppLog", "timer exception on remove timeout clients on message:" + ex.Message, true);
            }
        }


        /// <summary>
        /// on timer to check and release the unregisted login in application session
        /// this happens if user open their websocket url and do not do anything
        /// the websocket service will create a session and put in database
        /// user will be removed after a certan idle time.
        /// </summary>
        ///
        public static void CheckAndReleaseUnRegisterUserInSession()
        {
            // Every user session row in the database is matched against the in-memory pool by
            // session Guid. A row with no live connection has its license checked in first and is
            // then deleted.
            var sessions = Extention.Persistence.GetAllUser("WebSocketAppLog");
            foreach (var session in sessions)
            {
                if (!CheckSessionExistInWebsocket(session.ID))
                {
                    Extention.License.CheckInUserLicenseBySession(session);
                    Extention.Persistence.DeleteUserFromDBBySession(session);
                }
            }
        }

        /// <summary>
        /// on timer to check the user's license
        /// set the Limit will trigger the process to check the license
        /// </summary>
        public static void LoopConnectionOnLicenseCheck()
        {
            // Unlike the idle check, this pass runs whatever the Timeout setting is.
            List<Connection> loopConnections = new List<Connection>();
            try
            {
                foreach (KeyValuePair<string, Connection> item in connections)
                {

                    // A connection whose license check returns false is collected here and ended
                    // below through the same path as an idle timeout, with "LicenseInvalid" as the
                    // reason.
                    if (!Extention.License.CheckLicenseValidOrCheckOutLicense(item.Value))
                    {
                        loopConnections.Add(item.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteString("WebSocketAppLog", "License check exception on loop the connections on LoopConnectionOnLicenseCheck on message:" + ex.Message, true);
            }

            try
            {
                foreach (Connection client in loopConnections)
                {
                    ObviVo.Utilities.Utility.EndSessionOnIdleTimeout(client, "LicenseInvalid");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteString("WebSocketAppLog", "exception on remove license invalid clients on message:" + ex.Message, true);
            }
        }

        /// <summary>
        /// GetOrAddConnectionOnRequest
        /// update existing connection async, when client from browser reload or lose connection after long time
        /// change connection info and refresh connection with new websocket session, send store message 
        /// create new client info, init connection info and save need resource
        /// check user's license when a new connection.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public static Connection GetOrAddConnectionOnRequest(WebSocketSession session, WebSocketRequest request)
        {
            // Mail requests never enter the main pool; they are validated and stored by socket key
            // in connectionsOnMail.
            if (request.RequestCommand == "EmailAdmin")
            {
                return CreateConnectionForMail(session, request);
            }

            // A socket that already has an entry only has its request fields refreshed. Example: a
            // browser reload opens a socket with a new IdentityKey but sends the same SessionID,
            // so this lookup misses and the application-session lookup below finds the old entry.
            Connection connection = GetClientConnectionByConnectionKey(session.IdentityKey);
            if (connection != null)
            {
                return UpdateExistConnection(connection, request);
            }
            else
            {
                // Each request's validation error gets its own response object.
                ResponseMessage messageObj = new ResponseMessage();
                // A socket without an entry must carry an application session ID. Without one, the
                // client gets an error and its socket is closed.
                if (!string.IsNullOrEmpty(request.SessionID))
                {
                    ConnectionInfo connInfo = new ConnectionInfo();
                    // The fields read from connInfo afterwards are whatever CheckAppSessionValid
                    // leaves in it; they are copied into the info passed on.
                    bool isValid = Extention.License.CheckAppSessionValid(request.SessionID, connInfo);
                    if (isValid)
                    {
                        // FindConnectionKeyByAppSessionID returns an empty key when there is no
                        // live entry or when the matching entry has IsAppSessionEnd set. An empty
                        // key leads to a fresh connection; otherwise the existing one is taken
                        // over.
                        ConnectionInfo info = new ConnectionInfo
                        {
                            Session = session,
                            Request = request,
                            UserID = connInfo.UserID,
                            SessionGuid = connInfo.SessionGuid,
                            CoreLicenseNum = connInfo.CoreLicenseNum,
                            SimulationLicenseNum = connInfo.SimulationLicenseNum,
                            DateTime = connInfo.DateTime
                        };

                        // The same app session on another socket takes its connection over.
                        return string.IsNullOrEmpty(FindConnectionKeyByAppSessionID(request.SessionID)) ? SaveConnection(info) : ChangeConnection(info);
                    }
                    else
                    {
                        // A failed validation sends an error to the client but leaves the socket
                        // open, unlike the missing-ID case below. Null tells the caller to stop
                        // handling.
                        Logger.WriteString(request.SessionID, $"{session.IdentityKey} ({DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")})----- Validation check failded on orignal session id {connInfo.SessionGuid} \n", true);
                        messageObj.Command = request.RequestCommand;
                        messageObj.Type = "Error";
                        messageObj.Message = "Validation check failded.";
                        messageObj.ChannelID = request.ChannelID;
                        session.SendResponse(Utilities.Utility.ResponseJsonMessage(messageObj));
                        return null;
                    }
                }
                else
                {
                    Logger.WriteString("WebSocketAppLog", $"{session.IdentityKey}({System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}) ----- {"Need Application Session ID for new connection"} \n", true);
                    messageObj.Command = request.RequestCommand;
                    messageObj.Type = "Error";
                    messageObj.Message = "Need Application Session ID for new connection.";
                    messageObj.ChannelID = request.ChannelID;
                    session.SendResponse(Utilities.Utility.ResponseJsonMessage(messageObj));
                    session.Close();
                    return null;
                }
            }
        }
        /// <summary>
        /// Get Application Session ID By Key
        /// </summary>
        /// <param name="key">the websocket id key </param>
        /// <returns></returns>
        public static string GetAppSessionIDByKey(string key)
        {
            // An unknown key yields an empty string, not null.
            Connection connection = GetClientConnectionByConnectionKey(key);
            if (connection != null)
            {
                return connection.AppSessionID;
            }
            return string.Empty;
        }

        /// <summary>
        /// add or update exist connection info
        /// </summary>
        /// <param name="con">connection info</param>
        public static void AddOrUpdateConnection(Connection con)
        {
            try
            {
                // The entry is keyed by the connection's current socket key, so after
                // ChangeConnection swaps ClientSession it lands under the new key. Any existing
                // entry for that key is replaced. A null ClientSession or key makes this throw,
                // and the exception is swallowed.
                connections.AddOrUpdate(con.ClientSession.IdentityKey, con, (string key, Connection oldConnection) => con);
            }
            catch
            {

            }

        }
        /// <summary>
        /// remove connection by key
        /// </summary>
        /// <param name="con">connection info</param>
        public static void RemoveConnection(Connection con)
        {
            try
            {
                // The out argument only rebinds the local parameter, so the caller's reference is
                // unchanged. A key that isn't present is a no-op.
                connections.TryRemove(con.ClientSession.IdentityKey, out con);
            }
            catch
            {

            }
        }
        /// <summary>
        /// remove the connection from connectionsOnMail by key
        /// </summary>
        /// <param name="con">connection info</param>
        public static void RemoveMailConnection(Connection con)
        {
            try
            {
                // The out argument replaces con with the entry that was stored, and that entry's
                // socket is the one closed.
                connectionsOnMail.TryRemove(con.ClientSession.IdentityKey, out con);

                con.ClientSession.Close();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Handle Websocket on Stop
        /// SendResponseToClient -- ServerStop message
        /// logout user one by one with resources(process instances, logger, spreadsheets)
        /// </summary>
        public static void HandleWebsocketStop()
        {
            // Enumerating a ConcurrentDictionary doesn't lock it, so entries added or removed
            // during shutdown may or may not be visited.
            foreach (KeyValuePair<string, Connection> item in connections)
            {
                // One user's failure is logged and the others are still logged out.
                try
                {
                    item.Value.SendResponseToClient(new ResponseMessage() { Command = "ServerStop", Type = "ServerStop", Message = "ServerStop", ChannelID = string.Empty });
                    // The client is told first. The connection is then flagged for resource
                    // clearing before it is handed to the session-end notice. After that the
                    // license is checked in and the database row removed.
                    item.Value.isClearResource = true;
                    ObviVo.Utilities.Utility.NotifyClientSessionEnd(RequestType.SERVER_SHUTDOWN, item.Value);
                    Extention.License.CheckInUserLicense(item.Value);
                    Extention.Persistence.DeleteUserFromDB(item.Value);
                }
                catch (Exception ex)
                {
                    Logger.WriteString(item.Value.AppSessionID, "exception on logout at server stop with error message:" + ex.Message, true);
                }
            }

            // The ESB client is terminated only after every user has been logged out.
            ObviVo.Utilities.Utility.TerminateESBClient();
        }

        /// <summary>
        /// Returns true only once per key recorded by ChangeConnection, because TryRemove consumes
        /// the entry. Null, empty and unknown keys return false.
        /// </summary>
        public static bool IsReopen(string oldkey)
        {
            if (!string.IsNullOrEmpty(oldkey))
            {
                string tmpKey;
                return oldConnectionKeyOnBrowserReopen.TryRemove(oldkey, out tmpKey);
            }

            return false;
        }

        /// <summary>
        /// query to check online user
        /// </summary>
        public static void RefreshAdminPage()
        {
            try
            {
                foreach (KeyValuePair<string, Connection> item in connections)
                {
                    // Only connections marked as being on the admin page are refreshed. An
                    // exception stops the rest of the pass and is logged.
                    if (item.Value.onAdminPage)
                    {
                        RefreshAdminPageInfo(item.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteString("WebSocketAppLog", "timer exception on loop the connections on RefreshAdminPage on message:" + ex.Message, true);
            }
        }

        /// <summary>
        /// Returns null for an unknown key. A null key makes TryGetValue throw
        /// ArgumentNullException, which is swallowed, so it also yields null.
        /// </summary>
        public static Connection GetClientConnectionByConnectionKey(string key)
        {
            try
            {
                Connection client;
                bool result = connections.TryGetValue(key, out client);
                if (result)
                {
                    return client;
                }
            }
            catch
            {

            }

            return null;
        }

        /// <summary>
        /// Performs the same lookup as GetClientConnectionByConnectionKey, against the mail
        /// dictionary.
        /// </summary>
        public static Connection GetMailConnectionByConnectionKey(string key)
        {
            try
            {
                Connection client;
                bool result = connectionsOnMail.TryGetValue(key, out client);
                if (result)
                {
                    return client;
                }
            }
            catch
            {

            }

            return null;
        }

        /// <summary>
        /// Admin login into AdminPage ended User Session who  windows AppSessionId
        /// </summary>
        /// <param name="con"></param>
        /// <returns></returns>
        public static void TerminateUser(Connection con)
        {
            // RequestMessage carries the AppSessionID of the user to end. A caller outside the
            // admin group, or an admin naming their own session, gets no reply; an empty target
            // gets an error reply.
            string command = "TerminateUser";
            //check user login to AdminPage with Admin role
            if (!con.userInAdminGroup)
            {
                return;
            }
            if (string.IsNullOrEmpty(con.RequestMessage))
            {
                con.SendResponseToClient(new ResponseMessage() { Command = command, Type = "TerminateUser", Message = "User AppSessionId is needed", ChannelID = con.ChannelID });
                return;
            }
            if (con.AppSessionID == con.RequestMessage)
            {
                return;
            }
            try
            {
                // Only the first connection with a matching AppSessionID is ended. The target is
                // told before the admin, and then it is logged out. If nothing matches, the admin
                // gets no reply.
                foreach (KeyValuePair<string, Connection> item in connections)
                {
                    //get user by AppSessionId
                    if (item.Value.AppSessionID == con.RequestMessage)
                    {
                        item.Value.SendResponseToClient(new ResponseMessage() { Command = command, Type = "AdminCloseSession", Message = "Admin end the session.", ChannelID = string.Empty });
                        con.SendResponseToClient(new ResponseMessage() { Command = command, Type = "SessionClosed", Message = "User session closed.", ChannelID = con.ChannelID });
                        Utilities.Utility.LogoutUser(command, RequestType.LOG_OUT, item.Value);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteString(con.AppSessionID, $"Terminate User({System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}) ----- {"exception on terminate user with the appsessionId:" + con.RequestMessage + "  on error message:" + ex.Message} \n", true);
            }
        }

        /// <summary>
        /// Get Online User info for AdminPage
        /// </summary>
        /// <returns></returns>
        public static List<UserBoundInfo> GetAllUserStatus(string command, Dictionary<string, AdminSessionInfo> adminSessionInfos, string appID)
        {
            // Builds one row per pooled connection. Binding details come from adminSessionInfos
            // when it holds the connection's AppSessionID; otherwise BoundStatus is "FALSE" and
            // the other bound fields are empty.
            List<UserBoundInfo> userList = new List<UserBoundInfo>();
            UserBoundInfo userBoundInfo;
            // Any exception in the loop is logged, and the rows built so far are returned.
            try
            {
                if (connections != null && connections.Count > 0)
                {
                    foreach (KeyValuePair<string, Connection> item in connections)
                    {
                        Logger.WriteString(appID, "user AppSessionID in websocket---userid:" + item.Value.AppSessionID.Trim(), false);
                        userBoundInfo = new UserBoundInfo();
                        userBoundInfo.UserName = item.Value.UserID;
                        userBoundInfo.AppSessionID = item.Value.AppSessionID;
                        if (adminSessionInfos != null && adminSessionInfos.ContainsKey(item.Value.AppSessionID))
                        {
                            userBoundInfo.BoundId = adminSessionInfos[item.Value.AppSessionID].BindingID;
                            userBoundInfo.BoundStatus = "TRUE";
                            userBoundInfo.BoundType = adminSessionInfos[item.Value.AppSessionID].BindingType;
                            userBoundInfo.BoundModel = adminSessionInfos[item.Value.AppSessionID].BindingModel;
                            Logger.WriteString(appID, "found bound user with info---userid:" + item.Value.AppSessionID + " BoundId:" + userBoundInfo.BoundId + " BoundModel:" + userBoundInfo.BoundModel, false);
                        }
                        else
                        {
                            userBoundInfo.BoundStatus = "FALSE";
                            userBoundInfo.BoundId = string.Empty;
                            userBoundInfo.BoundType = string.Empty;
                            userBoundInfo.BoundModel = string.Empty;
                        }


                        userList.Add(userBoundInfo);
                    }
                }
                else
                {
                    // An empty pool returns a single placeholder row of "NULL" strings rather than
                    // an empty list; BoundId is the only empty field.
                    userBoundInfo = new UserBoundInfo();
                    userBoundInfo.UserName = "NULL";
                    userBoundInfo.AppSessionID = "NULL";
                    userBoundInfo.BoundStatus = "NULL";
                    userBoundInfo.BoundId = string.Empty;
                    userBoundInfo.BoundType = "NULL";
                    userBoundInfo.BoundModel = "NULL";
                    userList.Add(userBoundInfo);

                    Logger.WriteString(appID, "No client found in memory", true);
                }

            }
            catch (Exception ex)
            {
                Logger.WriteString(appID, "Error on GetAllUserStatus and error message:" + ex.Message, true);
            }

            return userList;

        }

        /// <summary>
        /// Find memory resource without user session, such as process instance, logger.
        /// </summary>
        /// <returns></returns>
        public static List<Entities.ResourceHistory> FindRemoveResources()
        {
            // Returns stored resource history whose SessionID is no longer among the database's
            // user sessions, and drops any live connection for those application sessions from the
            // pool. Example: with history for sessions A and B and only A in the database, B's
            // entry is returned, and a live connection found for B has its key removed.
            List<Entities.ResourceHistory> originalHistory;
            List<Entities.ResourceHistory> toRemoveHistory = new List<Entities.ResourceHistory>();
            Dictionary<string, string> sessionList = new Dictionary<string, string>();
            List<string> removeSessionKeyList = new List<string>();

            try
            {
                originalHistory = Extention.Persistence.GetHistory();
                if (originalHistory != null && originalHistory.Count > 0)
                {
                    sessionList = GetAllUserAppSessionIDNameInDataBase("WebSocketAppLog");
                    // An empty session list returns an empty result, so no history is selected and
                    // no connection is removed.
                    if (sessionList.Count < 1)
                    {
                        return toRemoveHistory;
                    }
                    string connectionkey;
                    foreach (var history in originalHistory)
                    {
                        // History entries without a SessionID are never selected.
                        if (!string.IsNullOrEmpty(history.SessionID))
                        {
                            if (!sessionList.ContainsKey(history.SessionID))
                            {
                                if (connections != null && connections.Count > 0)
                                {
                                    connectionkey = FindConnectionKeyByAppSessionID(history.SessionID);
                                    // A connection whose app session already ended gives an empty
                                    // key and stays in the pool.
                                    if (!string.IsNullOrEmpty(connectionkey))
                                    {
                                        removeSessionKeyList.Add(connectionkey);
                                    }
                                }
                                toRemoveHistory.Add(history);
                            }
                        }
                    }
                    // Keys are collected during the scan and removed only after it finishes.
                    if (removeSessionKeyList.Count > 0)
                    {
                        Connection removeConnection;
                        foreach (string key in removeSessionKeyList)
                        {
                            connections.TryRemove(key, out removeConnection);
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                Logger.WriteString("WebSocketAppLog", "Error on FindRemoveResources and error message:" + ex.Message, true);
            }

            return toRemoveHistory;
        }

        /// <summary>
        /// Check the session ID in WebSocket memory 
        /// </summary>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        static bool CheckSessionExistInWebsocket(Guid sessionId)
        {
            // Scans linearly, matching the database session Guid against each connection's
            // SessionID. An exception is logged and reported as not found.
            try
            {
                foreach (KeyValuePair<string, Connection> item in connections)
                {
                    if (item.Value.SessionID == sessionId)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                Logger.WriteString("WebSocketAppLog", "Exception on CheckSessionExistInWebsocket", true);
            }

            return false;
        }

        /// <summary>
        /// Get connection key by AppSessionId in WebSocket memory 
        /// </summary>
        /// <param name="appSessionId"></param>
        /// <returns></returns>
        static string FindConnectionKeyByAppSessionID(string appSessionId)
        {
            // The first connection whose AppSessionID matches decides the result. Its key is
            // returned unless IsAppSessionEnd is set; then the result is empty, even if a later
            // entry also matches. An empty result also means no match.
            try
            {
                foreach (KeyValuePair<string, Connection> item in connections)
                {
                    if (item.Value.AppSessionID == appSessionId)
                    {
                        if (item.Value.IsAppSessionEnd)
                        {
                            return string.Empty;
                        }
                        return item.Key;
                    }
                }
            }
            catch
            {
                Logger.WriteString(appSessionId, "Exception on FindSessionIDByAppSessionID", true);
            }

            return string.Empty;
        }


        static Connection UpdateExistConnection(Connection con, WebSocketRequest request)
        {
            // A non-empty ChannelID that is not in the connection's channel list counts as closed,
            // so the request is dropped with null and the connection is left unchanged. An empty
            // ChannelID always passes.
            if (!string.IsNullOrEmpty(request.ChannelID) && !con.channelIDList.Contains(request.ChannelID))
            {
                Logger.WriteString(con.AppSessionID, $"UpdateConnectionOnUIRequest({System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")})------ channel id: {request.ChannelID} already be closed.", false);
                return null;
            }

            // The connection holds only the current request's routing fields; each request
            // overwrites them.
            con.RequestCommand = request.RequestCommand;
            con.ChannelID = request.ChannelID;
            con.RequestMessage = request.RequestMessage;
            con.LookUpExchange = request.LookUpExchange;
            con.LookUpRoute = request.LookUpRoute;
            con.ServiceExchange = request.ServiceExchange;
            con.ServiceRoute = request.ServiceRoute;
            con.AppRegistryExchange = request.AppRegistryExchange;
            con.AppRegistryRoute = request.AppRegistryRoute;
            // Activity resets the idle counter that LoopConnectionOnTimer increments. Clearing
            // IsAppSessionEnd lets FindConnectionKeyByAppSessionID return this entry again.
            con.ResetIdleTime();
            con.IsAppSessionEnd = false;

            // The entry is stored again under the same socket key.
            AddOrUpdateConnection(con);
            return con;
        }

        /// <summary>
        /// find connection key in dictionary connections by AppSessionID
        /// remove connection info from dictionary connections by key
        /// change connection info with the the recent connection info
        /// close old session and send "User open other Browser using same account, please Close this browser" to old client
        /// add new connection info into dictionary connections
        /// update user info by sessionID in database
        /// </summary>
        /// <param name="updateInfo">connection info with websocket session and request message from client</param>
        /// <returns></returns>
        static Connection ChangeConnection(ConnectionInfo updateInfo)
        {
            Connection connection = new Connection();
            Connection newConnection;

            // Any large messages held for the new socket's key are removed before the takeover.
            Utilities.Utility.RemoveAllLargeMessage(updateInfo.Session.IdentityKey);
            string conKey = FindConnectionKeyByAppSessionID(updateInfo.Request.SessionID);
            // The old entry is taken out of the pool here and added again under the new socket key
            // further down. newConnection is the existing Connection object, so it keeps its
            // stored messages and channel list.
            connections.TryRemove(conKey, out newConnection);
            if (!string.IsNullOrEmpty(updateInfo.Request.ChannelID) && !newConnection.channelIDList.Contains(updateInfo.Request.ChannelID))
            {
                Logger.WriteString(newConnection.AppSessionID, $"UpdateConnection({System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")})------ channel id: {updateInfo.Request.ChannelID} already be closed.", false);
                return null;
            }
            // A different key means another socket already had this application session. Its key
            // is recorded for IsReopen, the old browser is told to close, the session-end notice
            // goes out with BROWSER_CLOSED, and the old socket is closed.
            if (conKey != updateInfo.Session.IdentityKey)
            {
                if (!string.IsNullOrEmpty(conKey))
                {
                    oldConnectionKeyOnBrowserReopen.TryAdd(conKey, conKey);
                }

                newConnection.ClientSession.SendResponse("User open other Browser using same account, please Close this browser");
                newConnection.ClientSession.SendResponse(Constants.SERVER_CLOSE_BROWSER);
                ObviVo.Utilities.Utility.NotifyClientSessionEnd(RequestType.BROWSER_CLOSED, newConnection);
                Logger.WriteString(updateInfo.Request.SessionID, $"Client Login message({System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")})------ User open other Browser using same account", false);
                newConnection.ClientSession.Close();
                // ClientSession is switched to the new socket before the stored messages are sent,
                // so they reach the new browser rather than the closed one.
                newConnection.ClientSession = updateInfo.Session;
                if (newConnection.messageStore != null && newConnection.messageStore.Count > 0)
                {
                    newConnection.SendAllStoreMessage();
                }
            }

            try
            {
                connection = newConnection;
                connection.RequestCommand = updateInfo.Request.RequestCommand;
                connection.ChannelID = updateInfo.Request.ChannelID;
                connection.RequestMessage = updateInfo.Request.RequestMessage;
                connection.LookUpExchange = updateInfo.Request.LookUpExchange;
                connection.LookUpRoute = updateInfo.Request.LookUpRoute;
                connection.ServiceExchange = updateInfo.Request.ServiceExchange;
                connection.ServiceRoute = updateInfo.Request.ServiceRoute;
                connection.AppRegistryExchange = updateInfo.Request.AppRegistryExchange;
                connection.AppRegistryRoute = updateInfo.Request.AppRegistryRoute;
                connection.isDisconnect = false;     //reset disconnect state
                connection.IsAppSessionEnd = false;   //reset  AppSession State     
                connection.ResetIdleTime();          //reset Idle Time
                connection.ClientSession = updateInfo.Session;     //set new session
                // License numbers and timestamp come from the fresh validation. UserID and
                // SessionID keep the values of the connection being taken over.
                connection.CoreLicenseNum = updateInfo.CoreLicenseNum;
                connection.SimLicenseNum = updateInfo.SimulationLicenseNum;
                connection.timeStamp = updateInfo.DateTime;
                connection.IPAddress = updateInfo.Session.RemoteEndPoint.Address.ToString();

                // Because ClientSession now points at the new socket, this stores the entry under
                // the new IdentityKey.
                AddOrUpdateConnection(connection);


                //update IP address
                Extention.Persistence.UpdateClientIPAddress(connection);

                if (!string.IsNullOrEmpty(updateInfo.Request.ChannelID) && !connection.channelIDList.Contains(updateInfo.Request.ChannelID))
                {
                    Logger.WriteString(updateInfo.Request.SessionID, $"UpdateConnectionOnUIRequest({ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")})------ channel id: {updateInfo.Request.ChannelID} already be closed.", false);
                    return null;
                }
            }
            catch
            {
                // On failure the connection is still returned, possibly with only some of its
                // fields updated.
                Logger.WriteString(updateInfo.Request.SessionID, $"{updateInfo.Session.IdentityKey}({System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}) ----- { "Fail to update connection info"} \n", true);
                return connection;
            }

            return connection;

        }

        /// <summary>
        /// Builds a new Connection from the validated info and the request. The admin-role check,
        /// pool insert and IP update share one try; any exception there is logged and yields null.
        /// </summary>
        static Connection SaveConnection(ConnectionInfo saveConnection)
        {
            Connection connection = new Connection();
            connection.AppSessionID = saveConnection.Request.SessionID;
            connection.UserID = saveConnection.UserID;
            connection.SessionID = saveConnection.SessionGuid;
            connection.SimLicenseNum = saveConnection.SimulationLicenseNum;
            connection.CoreLicenseNum = saveConnection.CoreLicenseNum;
            connection.timeStamp = saveConnection.DateTime;
            connection.IPAddress = saveConnection.Session.RemoteEndPoint.Address.ToString();
            connection.ChannelID = saveConnection.Request.ChannelID;
            connection.ClientSession = saveConnection.Session;
            connection.RequestCommand = saveConnection.Request.RequestCommand;
            connection.RequestMessage = saveConnection.Request.RequestMessage;
            connection.LookUpExchange = saveConnection.Request.LookUpExchange;
            connection.LookUpRoute = saveConnection.Request.LookUpRoute;
            connection.ServiceExchange = saveConnection.Request.ServiceExchange;
            connection.ServiceRoute = saveConnection.Request.ServiceRoute;
            connection.AppRegistryExchange = saveConnection.Request.AppRegistryExchange;
            connection.AppRegistryRoute = saveConnection.Request.AppRegistryRoute;
            connection.IsAppSessionEnd = false;   //reset  AppSession State

            connection.ResetIdleTime();

            //Check whether the user has admin role in authentication
            try
            {
                // TerminateUser reads this flag to decide whether the connection may end other
                // users' sessions.
                connection.userInAdminGroup = Extention.WebSocketAuthorization.CheckUserInAdminRole(connection);

                AddOrUpdateConnection(connection);

                Extention.Persistence.UpdateClientIPAddress(connection);
            }
            catch (Exception ex)
            {

                Logger.WriteString(saveConnection.Request.SessionID, $"{saveConnection.Session.IdentityKey}({System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}) ----- client login failed on save user info with error message: {ex.Message}  \n", true);
                return null;
            }

            // Reached only when the role check, pool insert and IP update all succeeded.
            Logger.WriteString(saveConnection.Request.SessionID, $"{saveConnection.Session.IdentityKey}({System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}) ----- client login success on save user info  \n", false);
            return connection;
        }

        static Connection CreateConnectionForMail(WebSocketSession clientSession, WebSocketRequest request)
        {
            // GetDenialUserID resolves the request's SessionID to a user ID and a session Guid. If
            // it fails, nothing is stored and null is returned.
            if (!Utility.GetDenialUserID(request.SessionID, out string userid, out Guid oldSessionID))
            {
                return null;
            }

            // Only the lookup routing fields are copied from the request; the service and registry
            // fields keep their defaults.
            Connection mailConnection = new Connection();
            mailConnection.AppSessionID = request.SessionID;
            mailConnection.ClientSession = clientSession;
            mailConnection.LookUpExchange = request.LookUpExchange;
            mailConnection.LookUpRoute = request.LookUpRoute;
            mailConnection.RequestCommand = request.RequestCommand;
            mailConnection.SessionID = oldSessionID;
            mailConnection.UserID = userid;

            try
            {
                // The connection is stored by socket key, replacing any earlier mail connection on
                // the same socket. It is returned even if storing throws.
                connectionsOnMail.AddOrUpdate(clientSession.IdentityKey, mailConnection, (string key, Connection oldConnection) => mailConnection);
            }
            catch
            {

            }

            return mailConnection;
        }
    }
}
