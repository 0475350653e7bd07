/*
 * Runs one background thread that takes received bus items from a blocking queue and dispatches
 * them by message type to Utility handlers. startup creates the queue and the thread, then waits
 * until run signals that it is ready. addWork enqueues items from any thread. shutdown clears the
 * running flag, joins the thread and drops the queue. Items of any type other than the three
 * handled ones are taken and discarded.
 */
using ObviVo.Utilities;
using ObviVo.Objects;
using Aspen.ixreRio.Message;
using System;
using System.Collections.Concurrent;
using System.Threading;
using log4net;

namespace ObviVo.ESB
{
    public class ReceiveProcessWorker : IDisposable
    {
        #region private members

        /// <summary>
        /// workerRunning keeps the loop going; readyForWork is set by run so that startup can wait
        /// for the thread to begin.
        /// </summary>
        private bool workerRunning = false;
        private bool readyForWork = false;
        private Thread workerThread = null;
        private BlockingCollection<ReceiveItem> work = null;
        private static readonly log4net.ILog logger = LogManager.GetLogger(typeof(ReceiveProcessWorker));

        protected bool _disposed = false;
        protected bool _disposing = false;

        #endregion

        public ReceiveProcessWorker()
        {
            logger.Debug("Creating a ReceiveProcessWorker worker.");
            workerRunning = false;
            readyForWork = false;
            workerThread = null;
        }

        /// <summary>
        /// Call to get the message worker thread running.
        /// </summary>
        public void startup()
        {
            logger.Debug("Starting the ReceiveProcessWorker worker.");
            // The queue is created anew on each startup, so items left before a shutdown are not
            // carried over.
            work = new BlockingCollection<ReceiveItem>(new ConcurrentQueue<ReceiveItem>());
            workerRunning = true;
            workerThread = new Thread(run);
            workerThread.Start();
            // Polls every 100 ms until run has set readyForWork.
            while (workerRunning == true && readyForWork == false)
            {
                Thread.Sleep(100);
            }
        }

        public void shutdown()
        {
            // The loop sees this flag within about one 100 ms TryTake timeout, so Join returns
            // once the current item finishes.
            workerRunning = false;
            if (null != workerThread)
            {
                workerThread.Join();
                workerThread = null;
            }
            if (null != work)
            {
                // After this, addWork fails on the null queue, and the error is logged rather than
                // thrown.
                work = null;
            }
        }

        public void run()
        {
            readyForWork = true;

            while (workerRunning)
            {
                try
                {
                    ReceiveItem item;
                    // The 100 ms timeout lets the loop recheck workerRunning even when no items
                    // arrive.
                    bool hasMessage = work.TryTake(out item, 100);
                    if (hasMessage)
                    {
                        switch (item.MType)
                        {
                            case MessageType.applicationRegistrationResponse:
                                Utility.HandleReceiveLookUpMessage(item);
                                break;

                            case MessageType.userMessage:
                                Utility.HandleReceiveESBMessage(item);
                                break;
                            case MessageType.getSharedDataResponse:
                                Utility.HandleShareFileDownloadMessage(item);
                                break;
                            default:
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from a handler is logged, and the loop carries on with the
                    // next item.
                    logger.Warn("Failed to reach the broker. ", ex);
                }
            }
            readyForWork = false;
        }

        /// <summary>
        /// Adds a message to the work queue.
        /// </summary>
        /// <param name="item">ReceiveItem object</param>
        public void addWork(ReceiveItem item)
        {
            try
            {
                this.work.Add(item);
            }
            catch (Exception ex)
            {
                logger.Warn("Exception adding message to work queue. ", ex);
            }
        }

        /// <summary>
        /// Removes all items from the work queue.
        /// </summary>
        private void clearWorkQueue()
        {
            // clear the work queue
            while (!(this.work.Count == 0))
            {
                this.work.Take();
            }
        }

        public void Dispose()
        {

            // cleanup any managed resources, by calling Dispose
            // on all the contained managed IDisposable objects.
            Dispose(true);

            // tell the GC that the Finalize process no longer needs to be run for this object.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only marks the object disposed; it does not stop the thread, so shutdown is still
        /// needed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _disposed = true;
        }
    }
}
