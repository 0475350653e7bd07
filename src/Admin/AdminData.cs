/*
 * Collects status data for an admin page from a bus admin client, a broker HTTP endpoint, a config
 * file, the registry and the local disk. The constructor builds the client through startAdmin, and
 * each query method first checks AdminClient, returning an empty list or null when it is missing.
 * GetAdaptersInfoList reads each agent report in two passes. Service sessions go into the caller's
 * dictionary, and resource entries become AdapterInfo rows. Bound rows then copy their type and
 * model back into the sessions that match them. GetResourceStatus maps four client flags to ok or
 * error and adds a disk reading and a Green, Yellow or Red grade from GetDiskInfoFromRabbitQueue,
 * which falls back to GetDiskFreeValues when the HTTP reading fails.
 */
using Aspen.ixreRio.Admin.Message;
using ObviVo.Utilities;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using Aspen.aspenONE.ESB.AdminClient;
using ObviVo.Objects;
using Microsoft.Win32;

namespace ObviVo.Admin
{
    public class AdminData
    {
        /// <summary>
        /// Null until startAdmin succeeds, and set back to null when initialize throws; every query
        /// method in this class tests it before use.
        /// </summary>
        public aspenONEAdminClient AdminClient;

        public PrevAdminData PrevAdminData = new PrevAdminData();

        /// <summary>
        /// Grade of free disk space against the broker's free-disk limit, handed out as its name
        /// string through GetDiskInfoFromRabbitQueue's status.
        /// </summary>
        private enum LimitationStatus
        {
            Green,
            Yellow,
            Red
        }

        /// <summary>
        /// Connection is attempted at construction, so a new instance can hold a null AdminClient
        /// if initialize failed; startAdmin can be called again later.
        /// </summary>
        public AdminData()
        {
            this.startAdmin();
        }

        /// <summary>
        /// Builds the admin client only once; a second call only logs. If initialize throws,
        /// AdminClient is left null, so the next call tries again.
        /// </summary>
        public void startAdmin()
        {
            if (AdminClient == null)
            {
                // Each setting falls back to its default only when the key is absent from
                // appSettings; a key that is present with an empty value is kept as empty.
                var URL = ConfigurationManager.AppSettings["Address"] != null ? ConfigurationManager.AppSettings["Address"] : "localhost";
                var parentID = ConfigurationManager.AppSettings["ParentId"] != null ? ConfigurationManager.AppSettings["ParentId"] : "WebsocketServer";
                var clientRoute = ConfigurationManager.AppSettings["clientroute"] != null ? ConfigurationManager.AppSettings["clientroute"] : "WebsocketServer";
                var ESBUsername = ConfigurationManager.AppSettings["ESBUsername"] != null ? ConfigurationManager.AppSettings["ESBUsername"] : "";
                var ESBPassword = ConfigurationManager.AppSettings["ESBPassword"] != null ? ConfigurationManager.AppSettings["ESBPassword"] : "";
                var ESBPasswordEncoding = ConfigurationManager.AppSettings["ESBPasswordEncoding"] != null ? ConfigurationManager.AppSettings["ESBPasswordEncoding"] : "AT_0";

                Dictionary<string, string> settings = new Dictionary<string, string>();
                settings.Add("parentID", parentID);
                settings.Add("BROKER_ADDRESS", URL);
                settings.Add("clientRoute", clientRoute);

                // Credentials are added only for a non-blank username, so without one the client
                // receives just the three routing settings and the password and encoding are never
                // passed.
                if (!string.IsNullOrWhiteSpace(ESBUsername))
                {
                    settings.Add("USERNAME", ESBUsername);
                    settings.Add("PASSWORD", ESBPassword);
                    settings.Add("PASSWORD_ENCODING", ESBPasswordEncoding);
                }

                // The client is assigned before initialize so the call has an object to run on;
                // the catch below clears it again on failure.
                AdminClient = new aspenONEAdminClient(settings);
                try
                {
                    AdminClient.initialize();
                }
                catch (Exception ex)
                {
                    Logger.WriteString("WebSocketAppLog", "Initialize admin client exception on error messageg:" +
                        ex.Message, true);
                    AdminClient = null;
                    return;
                }
                Logger.WriteString("WebSocketAppLog", "Initialize admin client successfully", false);
            }
            else
                Logger.WriteString("WebSocketAppLog", "Admin client already be initialize", false);
        }

        /// <summary>
        /// Returns one AdapterInfo per resource across all agent reports and, as a side effect,
        /// adds or overwrites entries in the caller's adminSessionInfos keyed by SessionKey.
        /// Entries left from earlier calls stay in the dictionary and can still be matched below. A
        /// failed report fetch for any agent ends the call with an empty list, dropping rows
        /// already read from earlier agents, while failures inside the session or resource blocks
        /// are logged and processing moves on.
        /// </summary>
        public List<AdapterInfo> GetAdaptersInfoList(string appId, Dictionary<string, AdminSessionInfo> adminSessionInfos)
        {
            AgentReport report;
            List<AdapterInfo> adapterInfo = new List<AdapterInfo>();
            AdapterInfo info;

            // The loop walks this local list, filled from AdminClient.Agents, rather than the
            // property itself.
            List<string> agents = new List<string>();
            if (AdminClient == null)
            {
                Logger.WriteString(appId, "AdminClient is null in GetAdaptersInfoList", true);
                return new List<AdapterInfo>();
            }
            // With no agents the list stays empty and the dictionary is untouched; the count
            // logged below is then 0.
            if (AdminClient.Agents != null && AdminClient.Agents.Count > 0)
            {
                agents.AddRange(AdminClient.Agents);
                foreach (var agent in agents)
                {
                    try
                    {
                        report = AdminClient.getAgentReport(agent);
                    }
                    catch
                    {
                        Logger.WriteString(appId, "getAgentReport exception.", true);
                        return new List<AdapterInfo>();
                    }
                    try
                    {
                        if (report.ServiceStatus != null && report.ServiceStatus.Length > 0 )
                        {                            
                            foreach (ServiceStatus serviceStatus in report.ServiceStatus)
                            {
                                // Services without sessions are skipped so they do not throw and
                                // abandon the rest of the session block.
                                if (null == serviceStatus.Sessions)
                                {
                                    continue;
                                }
                                foreach (ServiceSession serviceSession in serviceStatus.Sessions)
                                {
                                    // Only sessions with a non-empty first BindingID are recorded;
                                    // of one SessionKey's sessions, the last is kept.
                                    if (null != serviceSession && null != serviceSession.BindingID && serviceSession.BindingID.Length > 0 &&  string.IsNullOrEmpty(serviceSession.BindingID[0]) == false)
                                    {
                                        AdminSessionInfo sessionInfo = new AdminSessionInfo();
                                        sessionInfo.ChannelID = serviceSession.ChannelID;
                                        sessionInfo.SessionKey = serviceSession.SessionKey;
                                        sessionInfo.BindingID = serviceSession.BindingID[0]; //only have one item;
                                        adminSessionInfos[sessionInfo.SessionKey] = sessionInfo;
                                        Logger.WriteString(appId, "Found bound info in ServiceSession with info detail---ChannelID:" + sessionInfo.ChannelID + " SessionKey:" + sessionInfo.SessionKey + " BindingID:" + sessionInfo.BindingID, false);
                                    }
                                }
                            }
                        }                        
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteString(appId, "failed to get backend Session bound mapping info on error message:"+ex.Message, true);
                    }
                    try
                    {
                        if (report.ResourceStatus != null && report.ResourceStatus.Length > 0)
                        {
                            foreach (ResourceStatus resource in report.ResourceStatus )
                            {
                                info = new AdapterInfo();
                                // adapterId is the text after the last colon of resourceID, so
                                // "agent:host:42" gives "42"; an id with no colon is kept whole,
                                // since LastIndexOf returns -1 and Substring(0) follows.
                                info.adapterId = resource.resourceID.Substring(resource.resourceID.LastIndexOf(':') + 1);
                                info.adapterState = resource.ResourceAllocationStatus.ToString();
                                // UNAVAILABLE is used only when the string form of HealthCode is
                                // null or empty.
                                info.adapterStatus = string.IsNullOrEmpty(resource.HealthCode.ToString()) ? "UNAVAILABLE" : resource.HealthCode.ToString();
                                info.adapterType = resource.ResourceType;
                                info.machineName = resource.host;
                                info.upTime = resource.uptime;
                                info.bindingModel = resource.resourceTarget;
                                info.bindingId = resource.bound;
                                // userName is left empty here; this method never fills it.
                                info.userName = string.Empty;
                                adapterInfo.Add(info);
                                if (string.IsNullOrEmpty(resource.bound) == false)
                                {
                                    Logger.WriteString(appId, "all adapter Info from backend---adapterState:" + info.adapterState + " bindingId:" + info.bindingId + " bindingModel:" + info.bindingModel + " ResourceType:" + info.adapterType, false);
                                }
                                // A bound resource with no target is logged as an error but still
                                // stays in the returned list.
                                if (string.IsNullOrEmpty(resource.bound) == false
                                    && string.IsNullOrEmpty(resource.resourceTarget) == true)
                                {
                                    Logger.WriteString(appId, "Error in ResourceStatus:adapter with bindingID:" + resource.bound
                                        + " and state:" + info.adapterState + " has empty resourceTarget value:" + resource.resourceTarget, true);
                                }
                            }
                        }
                    }
                    catch (Exception ex )
                    {
                        Logger.WriteString(appId, "failed to get adapters info on error message:" + ex.Message, true);
                    }
                    
                }

                //Recover ResourceType and resourceTarget into sessions from ResourceStatue.
                foreach(var resource in adapterInfo)
                {
                    bool exist = false;
                    // Each bound adapter is compared with every session; all sessions with the
                    // same BindingID get its type and model, so several sessions sharing one
                    // binding are all updated. Unbound adapters are skipped.
                    if (string.IsNullOrEmpty(resource.bindingId) == false) //all of bounded adapter
                    {
                        foreach (var session in adminSessionInfos)
                        {
                            if (string.IsNullOrEmpty(session.Value.BindingID) == false && session.Value.BindingID == resource.bindingId)
                            {
                                exist = true;
                                session.Value.BindingType = resource.adapterType;
                                session.Value.BindingModel = resource.bindingModel;
                                Logger.WriteString(appId, "match record with same bindingID in sessionInfo from backend---bindingId:" + resource.bindingId + " bindingModel:" + resource.bindingModel + " ResourceType:" + resource.adapterType, false);
                            }
                        }

                        // A bound adapter with no matching session is only logged; it remains in
                        // the returned list.
                        if (exist == false)
                        {
                            Logger.WriteString(appId, "Error:bindingID:" + resource.bindingId + " that show in ResourceStatus object doesn't exist in ServiceStatus' sessions object", true);
                        }
                        exist = false;
                    }
                }

            }
            // Also reached when Agents is null or empty, which gives a count of 0.
            Logger.WriteString(appId, "Get Adapters info on account:" + adapterInfo.Count, false);
            return adapterInfo;
        }

        /// <summary>
        /// Returns null when there is no client, but a zero-filled object when the count calls
        /// throw, so callers then see totals of 0 rather than null. If the first count succeeds and
        /// the second throws, only the first total is set.
        /// </summary>
        public TotalAdapterInfo GetTotalAdapterInfo(string appId)
        {
            TotalAdapterInfo totalAdapterInfo = new TotalAdapterInfo();
            if (AdminClient == null)
            {
                Logger.WriteString(appId, "AdminClient is null in GetTotalAdapterInfo", true);
                return null;
            }
            try
            {
                totalAdapterInfo.AspenPlusTotal = AdminClient.getRMTotalAdapterCount("ASPEN_PLUS");
                totalAdapterInfo.HysysTotal = AdminClient.getRMTotalAdapterCount("HYSYS");
                Logger.WriteString(appId, "Total adapters on A+:" + totalAdapterInfo.AspenPlusTotal + " and on Hysys:" + totalAdapterInfo.HysysTotal, false);
            }
            catch (Exception ex)
            {
                Logger.WriteString(appId, "failed to get total adapter info on error message:" + ex.Message, true);

            }
            
            return totalAdapterInfo;
        }

        /// <summary>
        /// Returns null without a client. Each of the four flags becomes "ok" when true and "error"
        /// otherwise, and the disk fields come from GetDiskInfoFromRabbitQueue, which defaults to
        /// "Unknown" and Yellow when nothing could be read.
        /// </summary>
        public ResourceStatusInfo GetResourceStatus(string appId)
        {
            ResourceStatusInfo resourceStatusInfo = new ResourceStatusInfo();
            if (AdminClient == null)
            {
                Logger.WriteString(appId, "AdminClient is null in GetResourceStatus", true);
                return null;
            }
            resourceStatusInfo.resourceManagerStatus = AdminClient.RMActive ? "ok":"error";
            resourceStatusInfo.controllerStatus = AdminClient.SystemActive ? "ok" : "error";
            resourceStatusInfo.agentStatus = AdminClient.AgentActive ? "ok" : "error";
            resourceStatusInfo.esbStatus = AdminClient.ESBActive ? "ok" : "error";
            string sDiskFreeSpace = string.Empty;
            string sStatus = string.Empty;
            GetDiskInfoFromRabbitQueue(appId, out sDiskFreeSpace, out sStatus);
            resourceStatusInfo.freeDisk = sDiskFreeSpace;
            resourceStatusInfo.underLimit = sStatus;

            return resourceStatusInfo; 
        }

        /// <summary>
        /// Reads the broker's nodes API with HTTP credentials, pulls out the disk free limit and
        /// free space, and grades the space against the limit. If the HTTP read or the text search
        /// fails, or either value is not a whole number, it falls back to GetDiskFreeValues. If
        /// that also fails it returns early. On success diskFreeSpace is replaced by a whole count
        /// of 2^30-byte units.
        /// </summary>
        private void GetDiskInfoFromRabbitQueue(string appId, out string diskFreeSpace, out string status)
        {
            string diskFreeLimit = string.Empty;
            string responseResult = string.Empty;
            diskFreeSpace = "Unknown";
            status = LimitationStatus.Yellow.ToString();

            
            var rabbitQueueUrl = ConfigurationManager.AppSettings["RabbitQueueUrl"];

            // A missing or empty setting uses the built-in local URL.
            if (string.IsNullOrEmpty(rabbitQueueUrl))
            {
                rabbitQueueUrl = "http://localhost:55672/api/nodes";
            }
            try
            {
                HttpWebRequest request = WebRequest.Create(rabbitQueueUrl) as HttpWebRequest;

                // Unlike startAdmin, a missing username or password defaults to guest here.
                var ESBUsername = ConfigurationManager.AppSettings["ESBUsername"] != null ? ConfigurationManager.AppSettings["ESBUsername"] : "guest";
                var ESBPassword = ConfigurationManager.AppSettings["ESBPassword"] != null ? ConfigurationManager.AppSettings["ESBPassword"] : "guest";
                var ESBPasswordEncoding = ConfigurationManager.AppSettings["ESBPasswordEncoding"] != null ? ConfigurationManager.AppSettings["ESBPasswordEncoding"] : "AT_0";

                // A password equal to guest is never decoded. Any other password is decoded by the
                // scheme the encoding setting names, and NONE or an unknown encoding sends the
                // stored text unchanged.
                if (ESBPassword != "guest")
                {
                    switch (ESBPasswordEncoding)
                    {
                        case "NONE":
                            break;

                        case "AT_0":
                            ESBPassword = Aspen.ixreRio.ESBCommon.SimpleCoder.decode(ESBPassword, 4, 6);
                            break;

                        case "AT_1":
                            ESBPassword = Aspen.ixreRio.ESBCommon.SimpleExpanderCoder.decode(ESBPassword);
                            break;

                        default:
                            break;
                    }
                }

                request.Credentials = new NetworkCredential(ESBUsername, ESBPassword);
                // Any failure in the request or the read is logged and leaves responseResult
                // empty, which sends the method to the fallback below.
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(responseStream))
                        {
                            responseResult = sr.ReadToEnd();
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.WriteString(appId, "Exception on GetDiskInfoFromRabbitQueue with error message:" + ex.Message, true);
            }

            if (string.IsNullOrEmpty(responseResult) == false)
            {
                // This is plain text search, not JSON parsing. It takes the first
                // "disk_free_limit" value up to the next comma, then searches for the quoted key
                // "disk_free" (not disk_free_alarm) after that point. Any missing key or comma
                // throws, and the catch marks the response unusable.
                try
                {
                    //retrieve diskFreeLimit
                    string tempstring = responseResult.Substring(responseResult.IndexOf("disk_free_limit"));
                    tempstring = tempstring.Substring(tempstring.IndexOf(":"));
                    // tempstring starts at the colon, so Substring(1, ...) drops it and stops
                    // before the next comma: ":50000000,..." gives "50000000".
                    diskFreeLimit = tempstring.Substring(1, tempstring.IndexOf(",") - 1);
                    Logger.WriteString(appId, "diskFreeLimit =" + diskFreeLimit, false);
                    //retrieve diskFreeSpace
                    tempstring = tempstring.Substring(tempstring.IndexOf("\"disk_free\""));
                    tempstring = tempstring.Substring(tempstring.IndexOf(":"));

                    diskFreeSpace = tempstring.Substring(1, tempstring.IndexOf(",") - 1);
                    Logger.WriteString(appId, "diskFreeSpace =" + diskFreeSpace, false);
                }
                catch
                {
                    // Clearing the text is what makes the check below take the fallback.
                    responseResult = string.Empty;
                }

            }

            // The fallback also runs when the text was found but a value is not a whole number,
            // such as a quoted or decimal value.
            if (string.IsNullOrEmpty(responseResult) || !long.TryParse(diskFreeLimit, out long diskFreeLimitLong) || !long.TryParse(diskFreeSpace, out long diskFreeSpaceLong))
            {
                //something wrong or get nothing from rabbitMQ api.
                Logger.WriteString(appId, "fail to get diskFreeLimit and diskFreeSpace value from rabbitmq api",true);
                // On a false result the method returns with status still Yellow, and diskFreeSpace
                // keeps either the raw text the search found or "Unknown".
                if (!GetDiskFreeValues(appId, out diskFreeLimitLong, out diskFreeSpaceLong))
                {
                    return;
                }
            }


            // Integer division truncates the ratio. Space 3000 over limit 2000 gives 1 (Yellow),
            // 4000 over 2000 gives 2 (Green) and 1000 over 2000 gives 0 (Red).
            long multiple = diskFreeSpaceLong / diskFreeLimitLong;

            if (multiple >= 2)
            {
                status = LimitationStatus.Green.ToString();
            }
            else if (multiple < 1)
            {
                status = LimitationStatus.Red.ToString();
            }
            else
            {
                status = LimitationStatus.Yellow.ToString();
            }

            // The value is divided by 2^30 and truncated, so 5368709120 becomes "5".
            diskFreeSpace = (diskFreeSpaceLong / 1073741824).ToString();
        }

        /// <summary>
        /// Fallback source. It reads the disk free limit from rabbitmq.config under the install
        /// path and takes the free space of that path's drive. It returns true only when both
        /// values are non-zero. Any exception is logged and keeps whatever was already set, so a
        /// limit read before a drive failure stays in disklimit, but the result is false because
        /// diskspace is still 0.
        /// </summary>
        private bool GetDiskFreeValues(string id, out long disklimit, out long diskspace)
        {
            disklimit = 0;
            diskspace = 0;
               
            try
            {
                string configpath;
                string configText;
                string afterLimitKey;
                string limitstr;
                string aspenONEpath = GetAspenONEPath(id);
                configpath = Path.Combine(aspenONEpath, @"rabbitmq.config");

                using (StreamReader reader = new StreamReader(configpath))
                    configText = reader.ReadToEnd();
                // An empty file skips the limit and leaves it 0, so the method returns false even
                // if the drive read succeeds.
                if (!string.IsNullOrEmpty(configText))
                {
                    // 16 is the length of "disk_free_limit,", so the slice starts just after the
                    // comma and runs to the next closing brace. For example, "{disk_free_limit,
                    // 1000000000}" gives " 1000000000", and long.TryParse accepts the leading
                    // space.
                    afterLimitKey = configText.Substring(configText.IndexOf("disk_free_limit,") + 16); 
                    limitstr = afterLimitKey.Substring(0, afterLimitKey.IndexOf("}"));
                    Logger.WriteString(id, "Disk free Limit string from configure:" + limitstr, false);

                    if (!long.TryParse(limitstr, out  disklimit))
                    {
                        disklimit = 0;
                        return false;
                    }
                }

                //get Space Info
                DriveInfo disk = new DriveInfo(aspenONEpath.Substring(0, 2));
                // The drive is named by the first two characters of the install path, such as "C:"
                // for a path starting C:\, and AvailableFreeSpace is the space available to the
                // current user.
                diskspace = disk.AvailableFreeSpace;
                
            }
            catch (Exception e)
            {
                Logger.WriteString(id, "Exception on retrieve disk free space with error message:" + e.Message, false);


            }

            Logger.WriteString(id,"Get disk info by code---diskFreeLimitLong:" + disklimit + " diskFreeSpaceLong:" + diskspace, false);


            if (disklimit != 0 && diskspace != 0)
                return true;
            else return false;
        }

        /// <summary>
        /// Returns the install root from a registry value under HKLM, or the built-in default path
        /// when the key is missing or reading it throws. A missing value also falls back, because
        /// ToString on the null value throws and is caught.
        /// </summary>
        private string GetAspenONEPath(string id)
        {
            string aspenONEPath = @"C:\Program Files\BelneLia\aspenONE";
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\BelneLia\Setup\Products\ANY\Destinations"))
                {
                    if (key != null)
                        aspenONEPath = key.GetValue("NYROOTDIR").ToString();
                    else
                        Logger.WriteString(id, "fail to get project path fron registry", true);
                }
            }
            catch
            {
                Logger.WriteString(id, "fail to get project path fron registry", true);
            }
            return aspenONEPath;
        }
    }
}
