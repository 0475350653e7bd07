/*
 * Plain data classes for the admin page payload: users' bindings, adapter rows, adapter totals and
 * service status, plus a holder for an earlier reading of each. Each row type has an Equals
 * overload that compares only some of its fields, so two readings can count as equal while other
 * fields differ.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ObviVo.Objects
{
    public class AdminPageInfo
    {
        public List<UserBoundInfo> userBoundInfoList { get; set; }
        public TotalAdapterInfo totalAdapterInfo { get; set; }
        public ResourceStatusInfo resourceStatusInfo { get; set; }
        public List<AdapterInfo> adapterInfoList { get; set; }
    }

    public class AdapterInfo
    {
        public string adapterId { get; set; }
        public string adapterType { get; set; }
        public string adapterState { get; set; }
        public string adapterStatus { get; set; }
        public string machineName { get; set; }
        public string upTime { get; set; }
        public string userName { get; set; }
        public string bindingId { get; set; }
        public string bindingModel { get; set; }

        /// <summary>
        /// Compares id, type, state, machine, uptime and user name; adapterStatus, bindingId and
        /// bindingModel are ignored.
        /// </summary>
        public bool Equals(AdapterInfo obj)
        {
            if (obj == null)
                return false;
            if (this.adapterId == obj.adapterId && this.adapterType == obj.adapterType && this.adapterState == obj.adapterState
                && this.machineName == obj.machineName && this.upTime == obj.upTime && this.userName == obj.userName)
                return true;
            else return false;
        }
    }
    
    public class TotalAdapterInfo
    {
        public int AspenPlusTotal { get; set; }
        public int HysysTotal { get; set; }

        /// <summary>
        /// Equal only when both totals match.
        /// </summary>
        public bool Equals(TotalAdapterInfo obj)
        {
            if (obj == null)
                return false;
            if (this.AspenPlusTotal == obj.AspenPlusTotal && this.HysysTotal == obj.HysysTotal)
                return true;
            else return false;
        }

    }

    public class ResourceStatusInfo
    {
        public string resourceManagerStatus { get; set; }
        public string controllerStatus { get; set; }
        public string agentStatus { get; set; }
        public string esbStatus { get; set; }
        public string freeDisk { get; set; }
        public string underLimit { get; set; }

        /// <summary>
        /// Only the four service states are compared. freeDisk and underLimit are ignored, so a
        /// change in the disk reading alone leaves two objects equal.
        /// </summary>
        public bool Equals(ResourceStatusInfo obj)
        {
            if (obj == null)
                return false;
           if (this.resourceManagerStatus == obj.resourceManagerStatus && this.controllerStatus == obj.controllerStatus
                && this.agentStatus == obj.agentStatus && this.esbStatus == obj.esbStatus)
                return true;
            else return false;
        }
    }

    /// <summary>
    /// Holds the same four parts as AdminPageInfo, kept as an earlier reading.
    /// </summary>
    public class PrevAdminData
    {
        public List<UserBoundInfo> PreUserBoundInfoList { get; set; }
        public TotalAdapterInfo PreTotalAdapterInfo { get; set; }
        public ResourceStatusInfo PreResourceStatusInfo { get; set; }
        public List<AdapterInfo> PreAdapterInfo { get; set; }
    }

    public class UserBoundInfo
    {
        public string UserName { get; set; }
        public string AppSessionID { get; set; }
        public string BoundStatus { get; set; }
        public string BoundId { get; set; }
        public string BoundType { get; set; }
        public string BoundModel { get; set; }
        /// <summary>
        /// BoundId is not compared, so a binding moved to another id with the same type, model and
        /// status still counts as equal.
        /// </summary>
        public bool Equals(UserBoundInfo obj)
        {
            if (obj == null)
                return false;
            if (this.UserName == obj.UserName && this.AppSessionID == obj.AppSessionID && this.BoundStatus == obj.BoundStatus
                && this.BoundType == obj.BoundType && this.BoundModel == obj.BoundModel)
                return true;
            else return false;
        }
    }
}
