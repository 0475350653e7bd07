/*
 * Turns a client's raw JSON text into a WebSocketRequest, or answers the client with a syntax
 * error. The JSON is read as a WebsocketCommand. Its Command decides which pair of request
 * properties receives the Exchange and Route values, and which other fields are copied. Empty
 * input or any parse failure leads to a logged error reply and a null result, so callers must
 * check for null.
 */
using System;
using System.Web.Script.Serialization;
using SuperWebSocket;
using ObviVo.Utilities;
using ObviVo.Objects;

namespace ObviVo.Utilities
{
    public class WebSocketRequest
    {
        public string RequestCommand { get; set; }

        public string RequestMessage { get; set; }

        public string ChannelID { get; set; }

        public string SessionID { get; set; }

        /// <summary>
        /// Filled for the LookUp, EmailAdmin and LoadFile commands.
        /// </summary>
        public string LookUpExchange { get; set; }

        public string LookUpRoute { get; set; }

        /// <summary>
        /// Filled for any command not matched by name in ParseMessage.
        /// </summary>
        public string ServiceExchange { get; set; }

        public string ServiceRoute { get; set; }

        /// <summary>
        /// Filled only for UnregisterApp.
        /// </summary>
        public string AppRegistryExchange { get; set; }

        public string AppRegistryRoute { get; set; }

        /// <summary>
        /// Builds and returns a new instance and leaves this one untouched, so any WebSocketRequest
        /// can act as the parser.
        /// </summary>
        public WebSocketRequest ParseMessage(string data, WebSocketSession session)
        {
            // Null or empty data skips parsing and falls straight to the error reply below.
            if (!string.IsNullOrEmpty(data))
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                try
                {
                    // A malformed payload makes Deserialize throw; the empty catch below turns
                    // that, or any other failure in this block, into the error reply.
                    WebsocketCommand websocketCommand = serializer.Deserialize<WebsocketCommand>(data);

                    switch (websocketCommand.Command)
                    {
                        case "LookUp":
                            return new WebSocketRequest()
                            {
                                RequestCommand = websocketCommand.Command,
                                RequestMessage = websocketCommand.Message,
                                ChannelID = websocketCommand.ChannelID,
                                SessionID = websocketCommand.AnySessionID,
                                LookUpExchange = websocketCommand.Exchange,
                                LookUpRoute = websocketCommand.Route,
                            };
                        // UnregisterApp puts its Exchange and Route into the AppRegistry pair
                        // instead of the LookUp pair.
                        case "UnregisterApp":
                            return new WebSocketRequest()
                            {
                                RequestCommand = websocketCommand.Command,
                                RequestMessage = websocketCommand.Message,
                                ChannelID = websocketCommand.ChannelID,
                                SessionID = websocketCommand.AnySessionID,
                                AppRegistryExchange = websocketCommand.Exchange,
                                AppRegistryRoute = websocketCommand.Route,
                            };
                        // EmailAdmin copies no Message or ChannelID, so both stay null in the
                        // result.
                        case "EmailAdmin":
                            return new WebSocketRequest()
                            {
                                RequestCommand = websocketCommand.Command,
                                SessionID = websocketCommand.AnySessionID,
                                LookUpExchange = websocketCommand.Exchange,
                                LookUpRoute = websocketCommand.Route,
                            };
                        // LoadFile copies no SessionID; its Exchange and Route go to the LookUp
                        // pair.
                        case "LoadFile":
                            return new WebSocketRequest()
                            {
                                RequestCommand = websocketCommand.Command,
                                RequestMessage = websocketCommand.Message,
                                ChannelID = websocketCommand.ChannelID,
                                LookUpExchange = websocketCommand.Exchange,
                                LookUpRoute = websocketCommand.Route,
                            };
                        // Every other command parses successfully and sets the Service pair,
                        // including commands that Connection later rejects as invalid.
                        default:
                            return new WebSocketRequest()
                            {
                                RequestCommand = websocketCommand.Command,
                                RequestMessage = websocketCommand.Message,
                                ChannelID = websocketCommand.ChannelID,
                                SessionID = websocketCommand.AnySessionID,
                                ServiceExchange = websocketCommand.Exchange,
                                ServiceRoute = websocketCommand.Route,
                            };
                    }

                }
                catch { }
            }

            Logger.WriteString("WebSocketAppLog",string.Format("{0}({1}) ----- {2} \n", session.IdentityKey, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                "Syntax error on request:" + data));

            // The error reply sets no Command or ChannelID and goes straight to the session, not
            // through a Connection.
            ResponseMessage responseMsg = new ResponseMessage();
            responseMsg.Type = "Error";
            responseMsg.Message = "Request syntax error";

            session.SendResponse(Utility.ResponseJsonMessage(responseMsg));
            // Null tells the caller that no request was parsed; the client has already been
            // answered.
            return null;
        }
    }
}
