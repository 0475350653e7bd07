/*
 * Holds the health data reported to admin agents and builds the encoded service status message
 * from it. The hours, minutes and seconds of the heartbeat interval are read from app settings
 * when the object is built. A single status code records the websocket URL. Health code and status
 * message are settable, and their current values are read each time `createAdminStatusMessage`
 * runs.
 */
using System;
using System.Configuration;
using System.Net;
using System.Reflection;
namespace ObviVo.ESB
{
    using Admin = Aspen.ixreRio.Admin.Message;

    public class WebsocketServerStatus
    {
        public Admin.HealthCode HealthCode
        {
            get { return healthCode; }
            set { healthCode = value; }
        }
        public string StatusMessage
        {
            get { return statusMessage; }
            set { statusMessage = value; }
        }
        public int HeartbeatHours
        {
            get { return hbHours; }
        }
        public int HeartbeatMinutes
        {
            get { return hbMinutes; }
        }
        public int HeartbeatSeconds
        {
            get { return hbSeconds; }
        }

        private string statusMessage = "";
        /// <summary>
        /// Version of the executing assembly, sent with every status message.
        /// </summary>
        private string _componentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        private Admin.MessageUtility adminMessageUtility;
        private int hbHours;
        private int hbMinutes;
        private int hbSeconds;
        private Admin.HealthCode healthCode;
        private Admin.StatusCode[] _statusCode;

        public WebsocketServerStatus(string parentID)
        {
            this.adminMessageUtility = new Admin.MessageUtility(parentID);
            String hbString = ConfigurationManager.AppSettings["HeartbeatHours"];
            // `Int32.Parse` throws when a heartbeat key is missing or not numeric, so construction
            // fails.
            this.hbHours = Int32.Parse(hbString);
            hbString = ConfigurationManager.AppSettings["HeartbeatMinutes"];
            this.hbMinutes = Int32.Parse(hbString);
            hbString = ConfigurationManager.AppSettings["HeartbeatSeconds"];
            this.hbSeconds = Int32.Parse(hbString);
            string wsUrl = "ws://" + System.Net.Dns.GetHostEntry(System.Environment.MachineName).HostName + ":4502/sample";
            this._statusCode = new Admin.StatusCode[] { new Admin.StatusCode { codeType = "Web Socket URL", status = wsUrl } };
        }

        internal string createAdminStatusMessage()
        {
            // Combines the component name, health, URL status code, message, version and heartbeat
            // interval into one message, then encodes it as a string for the pipe.
            Admin.AspenAdminMessage heartbeat = this.adminMessageUtility.createServiceStatusMessage(Aspen.ixreRio.ESBCommon.GlobalNames.COMPONENT_NAME_WEBSOCKET_SERVER, this.healthCode, this._statusCode, this.statusMessage, this._componentVersion, null, this.hbHours, this.hbMinutes, this.hbSeconds);
            return this.adminMessageUtility.encode(heartbeat);
        }
    }
}
