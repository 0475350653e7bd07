/*
 * Turns session-level requests into bus messages and hands them to a worker's request queue. A
 * client wraps one ESBWorker, either its own or one passed in, and initialize and terminate only
 * forward to that worker's startup and shutdown. AddRequest picks a message builder by request
 * type, encodes the result and queues it with a trace id made from the connection key and channel
 * ID. For ESB requests it can also attach the caller's origin, cut at the first colon, as
 * metadata.
 */
using ObviVo.Objects;
using ObviVo.Utilities;
using System;
using static ObviVo.Utilities.Utility;
using System.Xml;
using Aspen.ixreRio.Message;

namespace ObviVo.ESB
{
    public class ESBClient
    {
        /// <summary>
        /// Supplies both the message builder and the request queue used by AddRequest; with the
        /// second constructor it is shared with whoever passed it in.
        /// </summary>
        private ESBWorker worker;

        public ESBClient()
        {
            this.worker = new ESBWorker();
        }

        public ESBClient(ESBWorker worker)
        {
            this.worker = worker;
        }

        public void initialize()
        {
            worker.startup();
        }

        public void terminate()
        {
            worker.shutdown();
        }

        /// <summary>
        /// Builds a bus message for the request type and queues it. Unknown types queue nothing.
        /// A failure, such as a null mailMessage for MAIL, is logged against the session; it is not
        /// thrown, so a logout that sends a session end still checks licences in and deletes the row.
        /// </summary>
        public void AddRequest(string appSessionID, RequestType type, string connectionkey, 
            string channelID, string exchange, string route, string xmlMessage, string userName, MailMessage mailMessage = null, string origin ="")
        {
            string content = null;
            RequestItem item = null;
            // traceid joins the two keys with a colon, so "k1" and "c7" give "k1:c7".
            string traceid = connectionkey + ":" + channelID;
            AspenMessage message = null;
            try
            {
                switch (type)
                {
                    case RequestType.LOOKUP:
                        // LOOKUP uses no request data in the message itself; only the addressing
                        // arguments reach the queued item.
                        message = worker.messageUtility.createLookupMessage(LookupType.sessions,
                            "");
                        break;
                    case RequestType.UNREGISTER_APP:
                        // xmlMessage is passed as the first argument of the unregister message,
                        // and every other argument is fixed.
                        message = worker.messageUtility.createApplicationRegistrationMessage(
                            xmlMessage,
                            RegistrationType.unregister,
                            "",
                            "",
                            null,
                            null,
                            false,
                            "",
                            0,
                            0,
                            10,
                            null);
                        break;
                    case RequestType.ESB:
                        message = worker.messageUtility.createWebsocketMessage(channelID, appSessionID, xmlMessage, userName);
                        // Origin is added only when it is non-empty; both null and "" skip it.
                        if (origin != null && origin !="")
                        {
                            origin = removeTrailingInfo(origin);
                            message = addOrigin(message, origin);
                        }
                        break;
                    case RequestType.MAIL:
                        // mailMessage is read only in this case, so other request types can pass
                        // null.
                        message = worker.messageUtility.createMailMessage(
                            mailMessage.IsBodyHtml,
                            mailMessage.ReplyTo,
                            mailMessage.To,
                            mailMessage.Subject,
                            mailMessage.From,
                            mailMessage.CC,
                            mailMessage.Body,
                            mailMessage.Attachments);

                        break;

                    case RequestType.SHARE:
                        //fileID stored in xmlMessage variable.
                        message = worker.messageUtility.createGetSharedDataMessage(
                            xmlMessage,            //fileID
                            appSessionID,
                            userName);

                        break;
                    case RequestType.LOG_OUT:
                        // The six session-end types differ only in the termination reason sent
                        // along with the channel and session IDs.
                        message = worker.messageUtility.createUserSessionTerminatedMessage(
                            channelID,
                            appSessionID,
                            TerminationType.logout);

                        break;
                    case RequestType.BROWSER_CLOSED:
                        message = worker.messageUtility.createUserSessionTerminatedMessage(
                            channelID,
                            appSessionID,
                            TerminationType.browserClosed);

                        break;
                    case RequestType.BROWSER_DISCONNECTED:
                        message = worker.messageUtility.createUserSessionTerminatedMessage(
                            channelID,
                            appSessionID,
                            TerminationType.browserDisconnected);

                        break;
                    case RequestType.CLIENT_TIMEOUT:
                        message = worker.messageUtility.createUserSessionTerminatedMessage(
                            channelID,
                            appSessionID,
                            TerminationType.clientTimeout);

                        break;

                    case RequestType.SERVER_SHUTDOWN:
                        message = worker.messageUtility.createUserSessionTerminatedMessage(
                            channelID,
                            appSessionID,
                            TerminationType.serverShutdown);

                        break;

                    case RequestType.ADAPTER_NO_USER:
                        message = worker.messageUtility.createUserSessionTerminatedMessage(
                            channelID,
                            appSessionID,
                            TerminationType.adapterNoUser);

                        break;

                    default:

                        break;
                }
                if (message != null)
                {
                    content = worker.messageUtility.encode(message);
                    item = new RequestItem(appSessionID, content, exchange,route,
                        traceid, null);
                    worker.requestWorker.addWork(item);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteString(appSessionID, "Exception on AddRequest with type:" + type + " and error message:" + ex.Message, true);
            }
        } 

        /// <summary>
        /// Cuts origin at the first colon, so "host:8080" becomes "host". A string with no colon,
        /// or with a colon at index 0, is returned whole.
        /// </summary>
        private string removeTrailingInfo(string origin)
        {
            int position = origin.IndexOf(':');
            if (position > 0)
            {
                origin = origin.Substring(0, position);
            }

            return origin;
        }

        /// <summary>
        /// Replaces the metadata Any array with a single Origin element holding origin, discarding
        /// any elements it held, and returns the same message object. The element is created from a
        /// separate XmlDocument and is not attached to it.
        /// </summary>
        private AspenMessage addOrigin(AspenMessage message, string origin)
        {
            XmlDocument xmldoc = new XmlDocument();
            Metadata metaData = message.Metadata;
            metaData.Any = new XmlElement[1];
            metaData.Any[0] = xmldoc.CreateElement("Origin");
            metaData.Any[0].InnerText = origin;
            return message;
        }
    }
}
