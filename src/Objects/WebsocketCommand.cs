/*
 * Mutable data holder for one websocket command: a parameterless constructor plus settable string
 * properties.
 */
using Newtonsoft.Json;

namespace ObviVo.Objects
{
    public class WebsocketCommand
    {
        public WebsocketCommand()
        {
        }
        public string Command { get; set; }
        public string Message { get; set; }
        public string ChannelID { get; set; }
        public string AnySessionID { get; set; }
        public string Exchange { get; set; }
        public string Route { get; set; }
        public string ServiceExchange { get; set; }
        public string ServiceRoute { get; set; }
        
    }
}
