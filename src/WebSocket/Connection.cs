/*
 * Holds one client's state for the WebSocket service and carries out the requests routed to it.
 * ProcessRequest dispatches on RequestCommand, answering some commands itself (sessions, channels,
 * files) and handing others to Utility and ConnectionPool. Replies pass through
 * SendResponseToClient, which filters them by open channel. While isDisconnect is true,
 * SendResponseToClient queues replies in messageStore until SendAllStoreMessage replays them on a
 * new ClientSession. One ResponseMessage instance, messageObj, is reused for each direct reply,
 * and an idle counter changed from outside is compared with the Timeout setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SuperSocket.SocketBase;
using SuperWebSocket;
using ObviVo.Utilities;
using System.Configuration;
using ObviVo.Objects;
using System.IO;
using Aspen.ixreRio.ESBCommon;
using ObviVo.Entities;

namespace ObviVo.WebSocket
{
    public class Connection : ConnectionBase
    {
        /// <summary>
        /// Ids of the channels opened by OpenChannel; SendResponseToClient drops any reply whose
        /// non-empty ChannelID is missing here.
        /// </summary>
        public List<string> channelIDList = new List<string>();

        public WebSocketSession ClientSession
        {
            get;
            set;
        }

        public string ChannelID
        {
            get;
            set;
        }

        /// <summary>
        /// While true, replies are queued in messageStore instead of sent; SendAllStoreMessage
        /// flushes them later.
        /// </summary>
        public bool isDisconnect = false;

        public string ServiceExchange
        {
            get;
            set;
        }

        public string ServiceRoute
        {
            get;
            set;
        }

        public string MailExchange
        {
            get;
            set;
        }

        public string MailRoute
        {
            get;
            set;
        }

        public string ShareExchange
        {
            get;
            set;
        }

        public string ShareRoute
        {
            get;
            set;
        }

        public string AppRegistryExchange
        {
            get;
            set;
        }

        public string AppRegistryRoute
        {
            get;
            set;
        }

        public string LookUpExchange
        {
            get;
            set;
        }

        public string LookUpRoute
        {
            get;
            set;
        }

        public string RequestCommand
        {
            get;
            set;
        }

        public string RequestMessage
        {
            get;
            set;
        }

        /// <summary>
        /// Holds ResponseMessage copies and raw objects queued while disconnected, in send order.
        /// </summary>
        public List<object> messageStore = new List<object>();
        public bool isClearResource = false;
        public bool IsAppSessionEnd
        {
            get; set;
        }
        /// <summary>
        /// Reused for every reply built in this class; each send overwrites its fields, so it only
        /// holds the latest response.
        /// </summary>
        private ResponseMessage messageObj = new ResponseMessage();

        /// <summary>
        /// Counts idle ticks: AddIdleTime increments it, ResetIdleTime clears it, and IdleTimeout
        /// compares it with the Timeout setting.
        /// </summary>
        private int m_idleTime = 0;

        public bool userInAdminGroup { get; set; }
        public bool onAdminPage { get; set; }

        /// <summary>
        /// RequestCommand must be set before this call; any exception from a handler becomes a
        /// reply of Type "exception" carrying the error text.
        /// </summary>
        public void ProcessRequest()
        {
            try
            {
                switch (RequestCommand)
                {
                    case "StartSession":
                        StartSession();
                        break;

                    case "OpenChannel":
                        OpenChannel();
                        break;

                    case "CloseChannel":
                        CloseChannel();
                        break;

                    case "LoadFile":
                        LoadFile();
                        break;

                    case "ESB":
                        Utility.HandleESBRequest(ChannelID, RequestMessage, Utility.RequestType.ESB, this);
                        break;
                    case "UnregisterApp":
                        Utility.HandleESBRequest(ChannelID, RequestMessage, Utility.RequestType.UNREGISTER_APP, this);
                        break;
                    // LookUp and EmailAdmin share the LOOKUP request type, while ESB and
                    // UnregisterApp each get their own.
                    case "LookUp":
                    case "EmailAdmin":
                        Utility.HandleESBRequest(ChannelID, RequestMessage, Utility.RequestType.LOOKUP, this);
                        break;
                    case "GetAdminPageInfo":
                        Utility.GetAdminPageInfo(this);
                        break;
                    case "LeaveAdminPage":
                        AdminPageOnBlur();
                        break;
                    case "TerminateUser":
                        ConnectionPool.TerminateUser(this);
                        break;
                    case "Logout":
                        Utility.LogoutUser("Logout", Utility.RequestType.LOG_OUT, this);
                        break;
                    case "BrowserClose":
                        Utility.LogoutUser("BrowserClose", Utility.RequestType.BROWSER_CLOSED, this);
                        break;
                    case "UserRefresh":
                        // in case user manually refresh the website
                        break;
                    default:
                        // For example, RequestCommand "Foo" gets Type Error with "Command is not
                        // valid"; a null or empty command gets no reply, because
                        // SendResponseToClient drops it.
                        SendResponseToClient(new ResponseMessage() { Command = RequestCommand, Type = "Error", Message = "Command is not valid", ChannelID = ChannelID });
                        break;
                }
            }
            catch (Exception ex)
            {
                SendResponseToClient(new ResponseMessage() { Command = RequestCommand, Type = "exception", Message = "exception on client request with error message:" + ex.Message, ChannelID = ChannelID });
            }
        }

        public void AddIdleTime()
        {
            m_idleTime++;
        }

        public void ResetIdleTime()
        {
            m_idleTime = 0;
        }

        public bool IdleTimeout()
        {
            int timeOut;
            // A missing or non-numeric setting leaves timeOut at 0, which disables the timeout;
            // with Timeout 5, the fifth AddIdleTime call since the last reset makes this return
            // true.
            int.TryParse(ConfigurationManager.AppSettings["Timeout"], out timeOut);
            if(timeOut != 0 && m_idleTime >= timeOut)
            {
                return true;
            }
            return false;
        }

        public void SendResponseToClient(ResponseMessage message)
        {
            // Replies without a Command are dropped silently.
            if (string.IsNullOrEmpty(message.Command))
            {
                return;
            }

            // A reply for a channel that CloseChannel removed, or that was never opened, is logged
            // and dropped; an empty ChannelID always passes.
            if (!string.IsNullOrEmpty(message.ChannelID) && !channelIDList.Contains(message.ChannelID))
            {
                Logger.WriteString(AppSessionID, "command:" + message.Command + "(" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ")------ channel id: " + message.ChannelID + " already be closed.");
                return;
            }

            // The fields are copied into the shared messageObj, so the caller's own instance is
            // never the one sent.
            messageObj.Command = message.Command;
            messageObj.Type = message.Type;
            messageObj.Message = message.Message;
            messageObj.ChannelID = message.ChannelID;

            if(!this.isDisconnect)
            {
                try
                {
                    // A send failure is logged, not rethrown, so the caller carries on as if the
                    // reply was delivered.
                    if (ClientSession != null)
                    {
                        ClientSession.SendResponse(Utility.ResponseJsonMessage(messageObj));
                    }
                }
                catch(Exception e)
                {
                    Logger.WriteString(AppSessionID, "Exceptoion on sendResponse in SendResponseToClient with message:" + e.Message, true);
                }

                // Heartbeats, compared case-insensitively, are never logged and are not queued
                // while disconnected.
                if (string.Compare(message.Command, "Heartbeat", true) != 0)
                {
                    if (RequestCommand != "LoadFile")
                    {
                        Logger.WriteString(AppSessionID, "Response to Client(" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ")------" + Utility.ResponseJsonMessage(messageObj));
                    }
                    else
                    {
                        // The send has already happened, so replacing Message here only keeps the
                        // file content out of the log.
                        messageObj.Message = "binary share model string";
                        Logger.WriteString(AppSessionID, "Response to Client(" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ")------" + Utility.ResponseJsonMessage(messageObj));
                    }
                }
            }
            else
            {
                if (string.Compare(message.Command, "Heartbeat", true) != 0)
                {
                    // A new copy is queued because the next send overwrites messageObj.
                    messageStore.Add(new ResponseMessage() { Command = messageObj.Command, Type = messageObj.Type, Message = messageObj.Message, ChannelID = messageObj.ChannelID });
                }
            }
        }

        /// <summary>
        /// Replays the queue in order over ClientSession, which must already be the new session; a
        /// send failure skips Clear, so the whole queue stays for the next call, including replies
        /// already sent.
        /// </summary>
        public void SendAllStoreMessage()
        {
            try
            {
                foreach (var o in messageStore)
                {
                    Logger.WriteString(AppSessionID, string.Format("Request to Queue({0})------ Send store response on new connection with message:{1} \n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Utility.ResponseJsonMessage(o)));
                    this.ClientSession.SendResponse(Utility.ResponseJsonMessage(o));
                }

                messageStore.Clear();
            }
            catch (Exception e)
            {
                Logger.WriteString(AppSessionID, "Exception on send store response on new connection with message:" + e.Message, true);
            }
        }

        /// <summary>
        /// Unlike SendResponseToClient, this applies no Command or channel checks and queues every
        /// object while disconnected, heartbeats included.
        /// </summary>
        public void SendResponseToClientOnObject(object o)
        {
            if (!this.isDisconnect)
            {
                ClientSession.SendResponse(Utility.ResponseJsonMessage(o));
                Logger.WriteString(AppSessionID, "Response to Client(" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ")------" + Utility.ResponseJsonMessage(o));
            }
            else
            {
                messageStore.Add(o);
            }
        }

        #region Internal Method
        /// <summary>
        /// Replies directly over ClientSession, so the reply goes out even while isDisconnect is
        /// true and is never queued.
        /// </summary>
        private void StartSession()
        {
            messageObj.Command = RequestCommand;
            messageObj.Type = "Message";
            messageObj.Message = "Session Started.";

            ClientSession.SendResponse(Utility.ResponseJsonMessage(messageObj));
        }

        private void OpenChannel()
        {
            try
            {
                // The id is added before the reply is sent, because SendResponseToClient drops
                // replies for channels not in channelIDList.
                string newChannelID = Guid.NewGuid().ToString();
                channelIDList.Add(newChannelID);
                SendResponseToClient(new ResponseMessage() { Command = "OpenChannel", Type = "Message", Message = RequestMessage, ChannelID = newChannelID });
            }
            catch
            {
                // The empty ChannelID lets this error reply pass the channel filter.
                SendResponseToClient(new ResponseMessage() { Command = "OpenChannel", Type = "Error", Message = "Open Channel exception", ChannelID = "" });
            }
        }

        private void CloseChannel()
        {
            try
            {
                // Removing an id that is not in the list does not throw, so closing an unknown
                // channel still answers True.
                channelIDList.Remove(ChannelID);
                messageObj.Command = RequestCommand;
                messageObj.Type = "Message";
                messageObj.Message = "True";
                messageObj.ChannelID = ChannelID;
                // Sent directly, because the id was just removed and SendResponseToClient would
                // now drop the reply.
                ClientSession.SendResponse(Utility.ResponseJsonMessage(messageObj));
            }
            catch
            {
                messageObj.Command = RequestCommand;
                messageObj.Type = "Error";
                messageObj.Message = "False";
                messageObj.ChannelID = ChannelID;
                ClientSession.SendResponse(Utility.ResponseJsonMessage(messageObj));
            }
        }

        /// <summary>
        /// A file on this machine is served only from inside the folder that the FileFolder
        /// setting names beside the program; a name that is no file here goes on to the share
        /// service or gets Error.
        /// </summary>
        private bool CheckFileValid(string file)
        {
            // An absolute FileFolder is used as is; a relative one is resolved against the
            // program's base directory.
            string folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["FileFolder"]));
            // The added separator stops a sibling folder with the same prefix from matching: with
            // folder C:\app\Files, C:\app\Files2\a.txt is rejected. The ordinal comparison is
            // case-sensitive.
            return !File.Exists(file) || Path.GetFullPath(file).StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        private void LoadFile()
        {
            string base64FileContent = "Error";

            // An empty request, or an existing file outside the folder, returns here with no reply
            // at all.
            if (string.IsNullOrEmpty(RequestMessage) || !CheckFileValid(RequestMessage))
            {
                return;
            }

            try
            {
                if (File.Exists(RequestMessage))
                {
                    using (FileStream fs = new FileStream(RequestMessage, FileMode.Open, FileAccess.Read))
                    {
                        using (BinaryReader br = new BinaryReader(fs))
                        {
                            // The whole file is read at once. A length above int.MaxValue makes
                            // Convert.ToInt32 throw, and the catch below answers "Error". For
                            // example, the three bytes of "ABC" become "QUJD".
                            byte[] bytes = br.ReadBytes(Convert.ToInt32(fs.Length));
                            base64FileContent = Convert.ToBase64String(bytes);
                        }
                    }
                }
                else
                {
                    // A missing path that contains "[Share]" is forwarded as a LOOKUP request, and
                    // this method then returns without a reply of its own.
                    if (RequestMessage.Contains("[Share]"))
                    {
                        Logger.WriteString(AppSessionID, string.Format("LoadFile({0})------ File:{1} is a share file.  and exchange:{2}  route:{3}\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RequestMessage, LookUpExchange, LookUpRoute));
                        Utility.HandleESBRequest(ChannelID, RequestMessage, Utility.RequestType.LOOKUP, this);
                        return;
                    }

                    Logger.WriteString(AppSessionID, string.Format("LoadFile({0})------ File:{1} doesn't exist.  \n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RequestMessage), true);
                }
            }
            catch (Exception e)
            {
                Logger.WriteString(AppSessionID, string.Format("LoadFile({0})------ exception with error message:{1} \n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), e), true);
            }

            messageObj.Command = RequestCommand;
            // Type carries the requested path, and Message carries the Base64 content or "Error".
            messageObj.Type = RequestMessage;
            messageObj.Message = base64FileContent;
            messageObj.ChannelID = ChannelID;

            // Sent directly, so this reply skips both the channel filter and the disconnect queue.
            ClientSession.SendResponse(Utility.ResponseJsonMessage(messageObj));
        }

        private void AdminPageOnBlur()
        {
            // Users outside the admin group are ignored, and onAdminPage stays unchanged.
            if (!userInAdminGroup)
            {
                return;
            }

            Logger.WriteString(AppSessionID, "user leave admin page.");
            onAdminPage = false;
        }
        #endregion
    }
}
