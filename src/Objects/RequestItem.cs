using System.Configuration;

namespace ObviVo.Objects
{
    /// <summary>
    /// One outgoing publish queued on RequestProcessWorker.
    /// </summary>
    public class RequestItem
    {
        public RequestItem(string appSessionID, string message, string exchange, string route, string correlationID, string replyTo = null)
        {

            this.AppSessionID = appSessionID;
            this.Message = message;
            this.Exchange = exchange;
            this.Route = route;
            this.CorrelationID = correlationID;
            // With no reply queue given, replies go to the configured Queue, the same setting the
            // broker worker listens on.
            if (string.IsNullOrEmpty(replyTo))
            {
                replyTo = ConfigurationManager.AppSettings["Queue"];
            }
            this.ReplyTo = replyTo;
        }

        /// <summary>
        /// Uniquely identifies the session of the websocket client
        /// </summary>
        public string AppSessionID { get; set; }
        public string Message { get; set; }
        public string Exchange { get; set; }
        public string Route { get; set; }
        /// <summary>
        /// Correlation ID to correlate incoming messages from ixreRio Core.
        /// </summary>
        public string CorrelationID { get; set; }
        public string ReplyTo { get; set; }
    }
}
