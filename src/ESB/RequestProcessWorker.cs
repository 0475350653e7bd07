/*
 * Publishes `RequestItem`s on one background thread that drains a blocking queue. `startup`
 * creates the queue and thread, then polls until the thread signals it is ready. `addWork`
 * enqueues from any thread, and `run` takes items with a 100 ms timeout and publishes each through
 * the `IMessagePublisher`. `shutdown` clears the running flag and joins the thread, which keeps
 * publishing until the queue is empty.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using ObviVo.Objects;
using log4net;
using Aspen.ixreRio.Message;
using ObviVo.Utilities;

namespace ObviVo.ESB
{
    public class RequestProcessWorker : IDisposable
    {
        private IMessagePublisher publisher;
        private bool workerRunning;
        /// <summary>
        /// Set by `run` on entry and cleared on exit; `startup` polls it.
        /// </summary>
        private bool readyForWork;
        private Thread workerThread;
        /// <summary>
        /// Created in `startup` and set to null in `shutdown`, so `addWork` outside that window
        /// throws inside its try and only logs.
        /// </summary>
        BlockingCollection<RequestItem> work;

        protected bool _disposed = false;
        protected bool _disposing = false;

        private static readonly ILog logger = LogManager.GetLogger(typeof(RequestProcessWorker));

        public RequestProcessWorker(IMessagePublisher publisher)
        {
            logger.Debug("Creating a RequestProcessWorker worker.");
            this.publisher = publisher;
            this.workerRunning = false;
            this.readyForWork = false;
            this.workerThread = null;
        }

        public void startup()
        {
            logger.Debug("Starting the RequestProcessWorker worker.");
            this.work = new BlockingCollection<RequestItem>(new ConcurrentQueue<RequestItem>());
            this.workerRunning = true;
            this.workerThread = new Thread(new ThreadStart(run));
            workerThread.Start();

            // Polls every 100 ms until the thread has set `readyForWork`, or until a concurrent
            // `shutdown` clears `workerRunning`.
            while (this.workerRunning && !this.readyForWork)
            {
                Thread.Sleep(100);
            }
        }

        public void shutdown()
        {
            logger.Debug("Closing the RequestProcessWorker worker.");

            // The worker publishes the items still queued, such as the session ends sent at
            // server stop, then leaves its loop within about 100 ms, the TryTake timeout, and
            // Join returns.
            this.workerRunning = false;

            if (workerThread != null)
            {
                // Waits with no timeout until `run` has drained the queue.
                workerThread.Join();
                this.workerThread = null;
            }

            if (work != null)
            {
                this.work = null;
            }
        }

        public void run()
        {
            this.readyForWork = true;

            // Keeps going after shutdown while items remain: with 3 items queued, three more
            // passes publish them, and the next check exits.
            while (workerRunning || this.work.Count > 0)
            {
                try
                {
                    RequestItem item;
                    // The 100 ms timeout lets the loop re-check `workerRunning` even when nothing
                    // arrives.
                    if (this.work.TryTake(out item, 100))
                    {
                        handleRequest(item);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Failed to reach the broker. ", ex);
                }
            }
            this.readyForWork = false;
        }

        public void addWork(RequestItem item)
        {
            try
            {
                this.work.Add(item);
            }
            catch (Exception e)
            {
                logger.Warn("Exception adding message to work queue. ", e);
            }
        }

        private void handleRequest(RequestItem item)
        {
            try
            { 
                // Always passes null as the bind id.
                publisher.publishMessage(item.Message, item.Exchange, item.Route, item.ReplyTo, item.CorrelationID, null);
            }
            catch(Exception ex)
            {
                // A failed publish is logged under the item's app session, and the item is dropped
                // rather than retried.
                Logger.WriteString(item.AppSessionID, "Exception to publish message in handleRequest with error message:"+ex.Message, true);
            }
        }

        private void clearWorkQueue()
        {
            // Removes queued items without publishing them.
            while (this.work.Count > 0)
            {
                this.work.Take();
            }
        }
		 #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only sets the flag; the thread and queue are stopped by `shutdown`.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _disposed = true;
        }

        #endregion
    }
}
