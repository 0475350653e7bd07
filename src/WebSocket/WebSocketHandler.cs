/*
 * Queues incoming WebSocket client messages and handles them one at a time on a background worker
 * thread. It also forwards timer and session-close events to ConnectionPool and Utility.
 * HandleClientRequest wraps each message with its session and enqueues it unless shutdown has
 * begun, and processQueue polls that queue. Dispose sets the closing flag, waits for the worker to
 * exit, and then drains and discards any requests still queued.
 */
using ObviVo.ESB;
using ObviVo.Utilities;
using log4net;
using SuperSocket.Common;
using SuperSocket.SocketBase;
using SuperWebSocket;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace ObviVo.WebSocket
{
    public class WebSocketHandler : IDisposable
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(WebSocketHandler));

        private Thread processingThread;
        /// <summary>
        /// Socket callback threads can enqueue while the worker dequeues, without extra locking.
        /// </summary>
        private ConcurrentQueue<RequestHandler> processingQueue = new ConcurrentQueue<RequestHandler>();
        /// <summary>
        /// Set only by Dispose, and it both stops new enqueues and ends the worker loop.
        /// </summary>
        private Boolean closing = false;
        private bool disposedValue;

        public WebSocketHandler()
        {
            // The worker starts as soon as the handler is built, so no separate start call is
            // needed before requests arrive.
            processingThread = new Thread(new ThreadStart(processQueue));
            processingThread.Start();
        }

        public void InitESBClient()
        {
            Utility.InitializeESBClient();
        }

        //On timer event
        public void OnTimeoutEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            ConnectionPool.LoopConnectionOnTimer();
        }

        public void OnLicenseCheckEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            ConnectionPool.LoopConnectionOnLicenseCheck();
        }

        public void OnNoUserResourceCheckTimer(Object source, System.Timers.ElapsedEventArgs e)
        {
            Utility.CheckUnReleaseResource();
        }

        public void OnUnRegisterUserCheckTimer(Object source, System.Timers.ElapsedEventArgs e)
        {
            ConnectionPool.CheckAndReleaseUnRegisterUserInSession();
        }

        public void OnAdminPageRefreshEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            ConnectionPool.RefreshAdminPage();
        }

        //On websocket stop event
        public void WebSocketStop()
        {
            ConnectionPool.HandleWebsocketStop();
        }

        public void HandleClientRequest(string e, WebSocketSession session)
        {
            RequestHandler requestHandler = new RequestHandler(e, session);
            // Once closing is set, the request is dropped silently and never handled.
            if (!closing)
            {
                processingQueue.Enqueue(requestHandler);
            }
        }

        public void HandleClientSessionClose(WebSocketSession session, CloseReason reason)
        {
            try
            {
                // On a reopen the session is only flagged as disconnected, with the close reason
                // as text. Otherwise the user is logged out, unless no connection is found or its
                // resources were already cleared.
                if (ConnectionPool.IsReopen(session.IdentityKey))
                {
                    Utility.ChangeDisconnectFlag(session, reason.ToString());
                }
                else
                {
                    Connection connection = ConnectionPool.GetClientConnectionByConnectionKey(session.IdentityKey);
                    if (connection != null && connection.isClearResource == false)
                    {
                        Utility.LogoutUserOnUnknownDisconnected(Utility.RequestType.BROWSER_DISCONNECTED, connection);
                    }
                }
                // A server shutdown also sends a close notice to the browser, whichever branch ran
                // above.
                if (reason == CloseReason.ServerShutdown)
                {
                    session.SendResponse(Constants.SERVER_CLOSE_BROWSER);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged against the app session id and not rethrown.
                Logger.WriteString(ConnectionPool.GetAppSessionIDByKey(session.IdentityKey), "exception on session close with error message:" + ex.Message, true);
            }

        }

        private void processQueue()
        {
            while (!closing)
            {
                // Any exception from a handler is swallowed, so one failing request cannot stop
                // the worker.
                try
                {
                    // While the loop runs, only this thread dequeues, so a nonzero Count means
                    // TryDequeue yields an item.
                    if (processingQueue.Count > 0)
                    {
                        RequestHandler requestHandler;
                        processingQueue.TryDequeue(out requestHandler);
                        requestHandler.HandleRequest();
                        logger.Debug("dequeued and handled msg");
                    }
                    else
                    {
                        // When the queue is empty, the worker polls every 50 ms instead of
                        // spinning, so a new message can wait up to 50 ms.
                        Thread.Sleep(50);
                    }
                }
                catch (Exception ex) { }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (processingThread != null)
                    {
                        // The flag must be set before Join so the loop exits, and Join waits for
                        // any request in progress.
                        closing = true;
                        processingThread.Join();
                        processingThread = null;
                    }

                    if (processingQueue != null)
                    {
                        RequestHandler requestHandler;
                        // Leftover requests are discarded unhandled, with a 10 ms pause after each
                        // one.
                        while (processingQueue.TryDequeue(out requestHandler))
                        {
                            Thread.Sleep(10);
                        }
                        processingQueue = null;
                    }
                }

                // Later Dispose calls then do nothing.
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }
    }
}
