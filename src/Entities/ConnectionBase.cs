using System;

namespace ObviVo.Entities
{
    /// <summary>
    /// What a pooled connection knows of its user's session: the ID the browser sends, the session
    /// row it stands for, the licences it holds and where it comes from.
    /// </summary>
    public class ConnectionBase
    {
        public string AppSessionID { get; set; }
        public string UserID { get; set; }
        public Guid SessionID { get; set; }
        public int CoreLicenseNum { get; set; }
        public int SimLicenseNum { get; set; }
        public DateTime timeStamp { get; set; }
        public string IPAddress { get; set; }
    }

    /// <summary>
    /// What the app session validation finds: the user, the session row and the licences checked out.
    /// </summary>
    public class ConnectionInfoBase
    {
        public string UserID { get; set; }
        public Guid SessionGuid { get; set; }
        public int CoreLicenseNum { get; set; }
        public int SimulationLicenseNum { get; set; }
        public DateTime DateTime { get; set; }
    }
}
