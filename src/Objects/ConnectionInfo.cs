/*
 * Adds the WebSocket session and its request to the shared connection record.
 */
using ObviVo.Entities;
using ObviVo.Utilities;
using SuperWebSocket;

namespace ObviVo.Objects
{
    public class ConnectionInfo : ConnectionInfoBase
    {
        public WebSocketSession Session { get; set; }
        public WebSocketRequest Request { get; set; }
    }

}
