/*
 * An item received from the bus: its type selects the handler in ReceiveProcessWorker, which
 * passes on the raw message text and correlation ID.
 */
using Aspen.ixreRio.Message;

namespace ObviVo.Objects
{
    public class ReceiveItem
    {
        public string CorrelationID { get; set; }
        public string Message { get; set; }
        public MessageType MType { get; set; }

        public ReceiveItem(MessageType type, string message, string correlationID)
        {
            this.MType = type;
            this.Message = message;
            this.CorrelationID = correlationID;
        }
    }
}
