/*
 * Carries one JSON reply to a client: its command, result type, message text and channel.
 */
using System;

namespace ObviVo.Objects
{
    public class ResponseMessage
    {
        public string Command { get; set; }
        public string Type { get; set; }
        public string Message { get; set; }
        public string ChannelID { get; set; }
    }
}
