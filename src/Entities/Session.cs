using System;

namespace ObviVo.Entities
{
    /// <summary>
    /// One row of the Sessions table, written by the web application at login.
    /// </summary>
    public class Session
    {
        public Guid ID { get; set; }
        public string UserName { get; set; }
        public DateTime? DateTime { get; set; }
    }

    /// <summary>
    /// One resource bound on a channel of an app session; CombinedID is "appSessionID:channelID".
    /// </summary>
    public class ResourceHistory
    {
        public string CombinedID { get; set; }
        public string SessionID { get; set; }
        public string ConnectionKey { get; set; }
        public string ChannelID { get; set; }
        public string UserName { get; set; }
        public DateTime DateTime { get; set; }
    }

    /// <summary>
    /// One row of the Users table: a user or, where IsGroup is set, a group mailed by its account.
    /// </summary>
    public class User
    {
        public string Account { get; set; }
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Email { get; set; }
        public bool? IsGroup { get; set; }
    }
}
