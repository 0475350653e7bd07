/*
 * Reads and writes the Sessions, ResourceHistory and Users tables of an SQLite store through the
 * class's shared Query and Execute helpers, which take SQL followed by alternating parameter names
 * and values. Session and history reads catch any exception, log it and return an empty list, so
 * an empty result can mean either no rows or a failed read. Writes and the Users lookups catch
 * nothing, so their exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObviVo.Entities;

namespace ObviVo.Utilities
{
    public static partial class Extention
    {
        /// <summary>
        /// The Sessions and ResourceHistory tables. Reads log a failure under the given log name and
        /// return what they have; writes throw to their caller.
        /// </summary>
        public static class Persistence
        {
            /// <summary>
            /// The trailing space lets callers append a WHERE clause directly; without it the text
            /// would run together as "SessionsWHERE" and fail to parse.
            /// </summary>
            private const string SessionColumns = "SELECT ID, UserName, DateTime FROM Sessions ";

            /// <summary>
            /// Every session allowed in (denied users' sessions left out).
            /// </summary>
            public static List<Session> GetAllUser(string appId)
            {
                // appId only names the log that a failed read is written to; the rows are not
                // filtered by it, so every allowed session comes back.
                return ReadSessions(SessionColumns + "WHERE IsDenied = 0", appId);
            }

            /// <summary>
            /// Every denied user's session; the caller picks the one whose app session ID it holds.
            /// </summary>
            public static List<Session> GetDenialUsers(string appSessionID)
            {
                // The argument is likewise only the log name: all denied sessions are returned,
                // whatever app session ID is passed.
                return ReadSessions(SessionColumns + "WHERE IsDenied = 1", appSessionID);
            }

            public static void DeleteUserFromDB(ConnectionBase connection)
            {
                DeleteSession(connection.SessionID);
            }

            public static void DeleteUserFromDBBySession(Session session)
            {
                DeleteSession(session.ID);
            }

            private static void DeleteSession(Guid id)
            {
                // Guid.ToString() gives the lowercase hyphenated form, and SQLite's default =
                // comparison is case-sensitive, so only an ID stored in exactly that text is
                // deleted; no match deletes nothing and raises no error.
                Execute("DELETE FROM Sessions WHERE ID = @id", "@id", id.ToString());
            }

            public static void UpdateClientIPAddress(ConnectionBase connection)
            {
                Execute("UPDATE Sessions SET IPAddress = @ip WHERE ID = @id", "@ip", connection.IPAddress, "@id", connection.SessionID.ToString());
            }

            public static void AddHistoryRecord(ResourceHistory history)
            {
                // When the new row clashes with an existing one on a unique key, INSERT OR REPLACE
                // drops the old row and inserts this one instead of throwing.
                Execute("INSERT OR REPLACE INTO ResourceHistory (CombinedID, SessionID, ConnectionKey, ChannelID, UserName, DateTime) " +
                    "VALUES (@combinedId, @sessionId, @connectionKey, @channelId, @userName, @dateTime)",
                    "@combinedId", history.CombinedID, "@sessionId", history.SessionID, "@connectionKey", history.ConnectionKey,
                    "@channelId", history.ChannelID, "@userName", history.UserName, "@dateTime", TimeText(history.DateTime));
            }

            public static void RemoveHistoryRecord(string combinedID)
            {
                Execute("DELETE FROM ResourceHistory WHERE CombinedID = @combinedId", "@combinedId", combinedID);
            }

            public static List<ResourceHistory> GetHistory()
            {
                try
                {
                    // Rows stored without a DateTime, such as those the tests insert, read back as
                    // DateTime.MinValue instead of failing; failures here always log to
                    // WebSocketAppLog, not to a caller's log name.
                    return Query("SELECT * FROM ResourceHistory", r => new ResourceHistory
                    {
                        CombinedID = Text(r, "CombinedID"),
                        SessionID = Text(r, "SessionID"),
                        ConnectionKey = Text(r, "ConnectionKey"),
                        ChannelID = Text(r, "ChannelID"),
                        UserName = Text(r, "UserName"),
                        DateTime = Time(r, "DateTime") ?? DateTime.MinValue
                    });
                }
                catch (Exception ex)
                {
                    Logger.WriteString("WebSocketAppLog", "Exception on GetHistory with error message:" + ex.Message, true);
                    return new List<ResourceHistory>();
                }
            }

            private static List<Session> ReadSessions(string sql, string logName)
            {
                try
                {
                    // Guid.Parse throws on an ID that is not a GUID; the catch below then drops
                    // every row, not just the bad one.
                    return Query(sql, r => new Session { ID = Guid.Parse(Text(r, "ID")), UserName = Text(r, "UserName"), DateTime = Time(r, "DateTime") });
                }
                catch (Exception ex)
                {
                    Logger.WriteString(logName, "Exception on reading sessions with error message:" + ex.Message, true);
                    return new List<Session>();
                }
            }
        }

        /// <summary>
        /// Roles and user details from the Users table, by the connection's user (its account).
        /// </summary>
        public static class WebSocketAuthorization
        {
            public static bool CheckUserInAdminRole(ConnectionBase connection)
            {
                // A missing account gives FirstOrDefault's false, so an unknown user is not an
                // admin; only an IsAdmin of 1 counts, and a NULL IsAdmin throws, since
                // Convert.ToInt32 cannot convert DBNull.
                return Query("SELECT IsAdmin FROM Users WHERE Account = @account", r => Convert.ToInt32(r["IsAdmin"]) == 1,
                    "@account", connection.UserID).FirstOrDefault();
            }

            public static IList<User> GetAdmins()
            {
                return Query("SELECT * FROM Users WHERE IsAdmin = 1", ReadUser);
            }

            /// <summary>
            /// domain is the part of the account before its backslash.
            /// </summary>
            public static bool GetUserInfo(ConnectionBase connection, out string domain, out string displayName, out string email)
            {
                User user = Query("SELECT * FROM Users WHERE Account = @account", ReadUser, "@account", connection.UserID).FirstOrDefault();
                // The outs are cleared before the check, so a false return always leaves all three
                // null.
                domain = displayName = email = null;
                if (user == null)
                {
                    return false;
                }
                int slash = user.Account.IndexOf('\\');
                // For "CORP\\ann" the backslash is at 4, giving "CORP"; an account with no
                // backslash (-1) or one starting with it (0) gives an empty string.
                domain = slash > 0 ? user.Account.Substring(0, slash) : string.Empty;
                displayName = user.DisplayName;
                email = user.Email;
                return true;
            }

            private static User ReadUser(Mono.Data.Sqlite.SqliteDataReader r)
            {
                return new User
                {
                    Account = Text(r, "Account"),
                    DisplayName = Text(r, "DisplayName"),
                    GivenName = Text(r, "GivenName"),
                    Email = Text(r, "Email"),
                    IsGroup = Convert.ToInt32(r["IsGroup"]) == 1
                };
            }
        }
    }
}
