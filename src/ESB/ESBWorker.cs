/*
 * Links the application to a message broker. It feeds broker deliveries into a receive worker and
 * publishes outgoing requests through a request worker. Connection settings come from app
 * settings. The default constructor builds an `ESBConnectionHandler` from them, and both
 * constructors create the two workers. Each delivery is decoded as UTF-8 and typed. It is logged
 * under its app session when its correlation id resolves to a pooled connection, then queued for
 * `ReceiveProcessWorker`. Requests queued in `RequestProcessWorker` come back through
 * `publishMessage`. `startup` starts the workers before the handler connects, and `shutdown` stops
 * them before the handler terminates.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using Aspen.ixreRio.ESBCommon;
using ObviVo.Objects;
using ObviVo.WebSocket;
using ObviVo.Utilities;
using Aspen.ixreRio.Message;
using Message = Aspen.ixreRio.Message;

namespace ObviVo.ESB
{
    public class ESBWorker : IMessageProcessor, IMessagePublisher
    {
        string parentID;
        string exchange;
        string queue;
        string address;
        string port;
        string username;
        string password;
        string encoding;
        /// <summary>
        /// Overwritten at the start of every `processMessage` call and read throughout it.
        /// </summary>
        string correlationID;
        private ESBConnectionHandler handler;
        public RequestProcessWorker requestWorker;
        private ReceiveProcessWorker receiveWorker;
        public MessageUtility messageUtility;
        private static readonly ILog logger = LogManager.GetLogger(typeof(ESBWorker));

        public ESBWorker()
        {
            RetrieveConfigureInfo();
            this.messageUtility = new MessageUtility(this.parentID);
            Dictionary<string, string> esbInfo = new Dictionary<string, string>();

            esbInfo.Add("BROKER_ADDRESS", address);
            esbInfo.Add("BROKER_PORT", port);
            esbInfo.Add("EXCHANGE", exchange);
            esbInfo.Add("QUEUE", queue);
            // Credential and encoding entries are added only when the username has non-whitespace
            // text; otherwise the handler gets just address, port, exchange and queue.
            if (!string.IsNullOrWhiteSpace(username))
            {
                esbInfo.Add("USERNAME", username);
                esbInfo.Add("PASSWORD", password);
                esbInfo.Add("PASSWORD_ENCODING", encoding);
            }
            // Passes this worker, which implements `IMessageProcessor`, along with the broker
            // settings.
            this.handler = new ESBConnectionHandler(this, esbInfo);
            // The request worker gets this instance as its `IMessagePublisher`, so queued requests
            // end up in `publishMessage`.
            this.requestWorker = new RequestProcessWorker(this);
            this.receiveWorker = new ReceiveProcessWorker();
        }
        /// <summary>
        /// Uses the handler supplied by the caller and builds no broker settings; config is still
        /// read for the parent id.
        /// </summary>
        public ESBWorker(ESBConnectionHandler handler)
        {
            RetrieveConfigureInfo();
            this.messageUtility = new MessageUtility(this.parentID);
            this.handler = handler;
            this.requestWorker = new RequestProcessWorker(this);
            this.receiveWorker = new ReceiveProcessWorker();
        }
        public void processMessage(ESBDeliveryEventArgs ea)
        {
            string sessionID, bindID;
            string appSessionID = string.Empty;
            byte[] body = ea.Body;
            bool isLoadFile = false;
            IESBEventProperties properties = ea.BasicProperties;

            // Without properties or a correlation id, the empty string is used.
            if (properties != null && properties.CorrelationId != null)
            {
                this.correlationID = properties.CorrelationId;
            }
            else
            {
                this.correlationID = "";
            }

            logger.Debug("Work task received: Processing w/CID: " + this.correlationID);
            try
            {
                string message = Encoding.UTF8.GetString(body);
                AspenMessage msgObj = this.messageUtility.decode(message);
                // `Enum.Parse` throws for a type name that `MessageType` lacks; the catch logs it
                // and the delivery is not queued.
                Aspen.ixreRio.Message.MessageType messageType = (Aspen.ixreRio.Message.MessageType)Enum.Parse(typeof(Aspen.ixreRio.Message.MessageType), msgObj.Metadata.MessageType);


                // The session id taken from the correlation id selects the pooled connection whose
                // app session is used for logging.
                Utility.ParseCorrelationID(this.correlationID, out sessionID, out bindID);
                if(ConnectionPool.connections.ContainsKey(sessionID))
                {
                    appSessionID = ConnectionPool.connections[sessionID].AppSessionID;
                    isLoadFile = ConnectionPool.connections[sessionID].RequestCommand == "LoadFile";
                }
                if(!string.IsNullOrEmpty(appSessionID))
                {
                    // For LoadFile requests the log line leaves out the message body and keeps
                    // only the correlation id and type.
                    if (isLoadFile)
                    {
                        Logger.WriteString(appSessionID, "Date received from ESB ----CorrelationID:"+correlationID+" and type:"+ messageType.ToString(), false);
                    }
                    else
                    {
                        Logger.WriteString(appSessionID, "Date received from ESB ----CorrelationID:" + correlationID + " Message:" + message + " and type:" + messageType.ToString(), false);
                    }
                    
                }
                // Handed to the receive worker's queue, so this call returns without waiting for
                // the message to be handled.
                ReceiveItem item = new ReceiveItem(messageType, message, this.correlationID);
                receiveWorker.addWork(item);
            }
            catch(Exception ex)
            {
                // `appSessionID` is still empty if the failure came before the connection lookup.
                Logger.WriteString(appSessionID, "Exception in processMessage with error message:" + ex.Message, true);
            }
        }
        internal void startup()
        {
            this.requestWorker.startup();
            this.receiveWorker.startup();
            this.handler.initialize();
        }
        internal void shutdown()
        {
            // The request worker publishes what is still queued before it stops, which happens
            // while the handler is still up; the handler terminates last.
            this.requestWorker.shutdown();
            this.receiveWorker.shutdown();
            this.handler.terminate();
        }
        public void publishMessage(string message, string exchange, string route, string replyTo, string correlationID, string bindId)
        {
            // The message is encoded as UTF-8, matching the decoding of received bodies in
            // `processMessage`.
            byte[] body = Encoding.UTF8.GetBytes(message);
            this.handler.publish(exchange, route, replyTo, correlationID, bindId, body);
            logger.Debug("Publishing msg for " + correlationID + " route: " + route + " exchange: " + exchange + " replyto: " + replyTo);
        }
        private void RetrieveConfigureInfo()
        {
            // `AppSettings` returns null for a missing key, so absent settings reach the handler
            // as null values.
            this.parentID = ConfigurationManager.AppSettings["ParentId"];
            this.address = ConfigurationManager.AppSettings["Address"];
            this.exchange = ConfigurationManager.AppSettings["Exchange"];
            this.port = ConfigurationManager.AppSettings["Port"];
            this.queue = ConfigurationManager.AppSettings["Queue"];
            this.username = ConfigurationManager.AppSettings["ESBUsername"];
            this.password = ConfigurationManager.AppSettings["ESBPassword"];
            this.encoding = ConfigurationManager.AppSettings["ESBPasswordEncoding"];
        }
     }
}
