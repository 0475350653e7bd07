using System;
using System.Linq;
using LicenseServer;
using ObviVo.Entities;

namespace ObviVo.Utilities
{
    public static partial class Extention
    {
        /// <summary>
        /// Each connection holds one core and one simulation licence from the licence server while
        /// its session lasts.
        /// </summary>
        public static class License
        {
            private const string CoreFeature = "Core";
            private const string SimulationFeature = "Simulation";

            /// <summary>
            /// Finds the session whose app session ID this is, checks its time stamp, fills info and
            /// checks the user's licences out. Any step failing gives false, with a log line.
            /// </summary>
            public static bool CheckAppSessionValid(string appSessionID, ConnectionInfoBase info)
            {
                Session session = Persistence.GetAllUser(appSessionID)
                    .FirstOrDefault(s => EncryptData(s.ID.ToString(), s.UserName) == appSessionID);
                if (session == null)
                {
                    Logger.WriteString(appSessionID, "Validation: no session in the database has this app session ID.", true);
                    return false;
                }

                info.UserID = session.UserName;
                info.SessionGuid = session.ID;
                info.DateTime = session.DateTime ?? DateTime.MinValue;
                if (!session.DateTime.HasValue || !CheckTimeStamp(session.DateTime.Value, appSessionID))
                {
                    Logger.WriteString(appSessionID, "Validation: the session's time stamp is not valid.", true);
                    return false;
                }

                if (!CheckOut(info.UserID, appSessionID, out int core, out int simulation))
                {
                    return false;
                }
                info.CoreLicenseNum = core;
                info.SimulationLicenseNum = simulation;
                return true;
            }

            /// <summary>
            /// True while the connection holds licences the server confirms; otherwise it tries to
            /// check them out again.
            /// </summary>
            public static bool CheckLicenseValidOrCheckOutLicense(ConnectionBase connection)
            {
                if (connection.CoreLicenseNum != 0 && connection.SimLicenseNum != 0
                    && LicenseClient.IsCheckedOut(connection.CoreLicenseNum) && LicenseClient.IsCheckedOut(connection.SimLicenseNum))
                {
                    return true;
                }
                CheckInUserLicense(connection);
                bool valid = CheckOut(connection.UserID, connection.AppSessionID, out int core, out int simulation);
                connection.CoreLicenseNum = core;
                connection.SimLicenseNum = simulation;
                return valid;
            }

            public static void CheckInUserLicense(ConnectionBase connection)
            {
                if (connection.CoreLicenseNum != 0)
                {
                    LicenseClient.CheckIn(connection.CoreLicenseNum);
                }
                if (connection.SimLicenseNum != 0)
                {
                    LicenseClient.CheckIn(connection.SimLicenseNum);
                }
                connection.CoreLicenseNum = connection.SimLicenseNum = 0;
            }

            /// <summary>
            /// A session with no live connection: whatever its user still holds goes back.
            /// </summary>
            public static void CheckInUserLicenseBySession(Session session)
            {
                LicenseClient.CheckInUser(session.UserName);
            }

            private static bool CheckOut(string user, string appSessionID, out int core, out int simulation)
            {
                simulation = 0;
                if (LicenseClient.CheckOut(user, CoreFeature, out core))
                {
                    if (LicenseClient.CheckOut(user, SimulationFeature, out simulation))
                    {
                        return true;
                    }
                    LicenseClient.CheckIn(core);
                    core = 0;
                }
                Logger.WriteString(appSessionID, "Validation: the licence server refused the licence of user " + user + ".", true);
                return false;
            }
        }
    }
}
