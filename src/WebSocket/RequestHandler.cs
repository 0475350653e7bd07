/*
 * Handles one raw message from one WebSocket client. A large message first goes through the
 * reassembly helper, the text is parsed into a WebSocketRequest, ConnectionPool resolves or
 * creates the client's Connection, and that connection processes the request. A null at any of
 * these steps ends handling silently, and any exception is logged under the request's session ID.
 * Dispose drops the held references.
 */
using ObviVo.Entities;
using ObviVo.Utilities;
using ObviVo;
using SuperWebSocket;
using System;

namespace ObviVo.WebSocket
{
    public class RequestHandler: IDisposable
    {
        /// <summary>
        /// LOG
        /// </summary>
        static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(WebSocketHandler));

        /// <summary>
        /// request data from client
        /// </summary>
        private string data;
        /// <summary>
        /// websocket session
        /// </summary>
        private WebSocketSession session;

        /// <summary>
        /// parse message to request info
        /// </summary>
        private WebSocketRequest request = new WebSocketRequest();

        /// <summary>
        /// Handle Request Constructor
        /// </summary>
        /// <param name="data">request message from client</param>
        /// <param name="session">websocket session</param>
        public RequestHandler(string data, WebSocketSession session)
        {
            this.data = data;
            this.session = session;
        }

        /// <summary>
        /// Entry to handle each request
        /// </summary>
        public void HandleRequest()
        {
            try
            {
                // An empty result from HandleLargeMessage ends this call; otherwise the returned
                // text replaces the raw data.
                if (Utility.IsLargeMessage(data))
                {
                    string dataString = Utility.HandleLargeMessage(data,session);
                    if (string.IsNullOrEmpty(dataString))
                    {
                        return;
                    }
                    data = dataString;
                }

                // ParseMessage's result replaces the request field, and null stops handling.
                if ((request = request.ParseMessage(data, session)) == null)
                {
                    return;
                }

                // A null connection means the pool already replied with an error, logged a failure
                // or dropped the request.
                Connection connection = ConnectionPool.GetOrAddConnectionOnRequest(session, request);

                if (connection != null)
                {
                    Logger.WriteString(connection.AppSessionID, $"Request from Client({System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}) ----- {data} \n", false);
                    logger.Debug("handle request for client" + session.IdentityKey);
                    connection.ProcessRequest();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteString(request.SessionID,"Exception on HandleRequest with error message:" + ex, true);
            }

        }

        // To detect redundant calls
        private bool disposedValue = false;

       


        /// <summary>
        /// disposedValue turns repeated calls into no-ops. References are cleared only when the
        /// call comes through Dispose().
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    request = null;
                    data = null;
                    session = null;
                }
                disposedValue = true;
            }
        }

        public  void Dispose()
        {
             Dispose(true);
        }
    }
}
