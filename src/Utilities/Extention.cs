using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Mono.Data.Sqlite;

namespace ObviVo.Utilities
{
    /// <summary>
    /// The user's session as the web application that logs users in left it: the app session ID,
    /// the database (Persistence, WebSocketAuthorization) and the licences (License).
    /// </summary>
    public static partial class Extention
    {
        private static readonly object schemaLock = new object();
        private static bool schemaApplied;

        /// <summary>
        /// The app session ID of a session row: the SHA-256 of "sessionId:userName" in lower-case hex,
        /// the same every time, as the web application makes it.
        /// </summary>
        public static string EncryptData(string sessionId, string userName)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sessionId.ToLowerInvariant() + ":" + userName));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// A session is valid for SessionMaxAgeHours (App.config) after its login time.
        /// </summary>
        public static bool CheckTimeStamp(DateTime timeStamp, string appSessionID)
        {
            double maxAgeHours = double.Parse(ConfigurationManager.AppSettings["SessionMaxAgeHours"], CultureInfo.InvariantCulture);
            if (DateTime.Now - timeStamp <= TimeSpan.FromHours(maxAgeHours))
            {
                return true;
            }
            Logger.WriteString(appSessionID, "Session time stamp " + timeStamp.ToString("yyyy-MM-dd HH:mm:ss") + " is older than " + maxAgeHours + " hours.", true);
            return false;
        }

        /// <summary>
        /// Opens the database named by the Database setting, applying ObviVo.sql the first time.
        /// </summary>
        private static SqliteConnection OpenDatabase()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            var connection = new SqliteConnection("Data Source=" + Path.Combine(folder, ConfigurationManager.AppSettings["Database"]) + ";Version=3;");
            connection.Open();
            lock (schemaLock)
            {
                if (!schemaApplied)
                {
                    Execute(connection, File.ReadAllText(Path.Combine(folder, "ObviVo.sql")));
                    schemaApplied = true;
                }
            }
            return connection;
        }

        private static int Execute(SqliteConnection connection, string sql, params object[] parameters)
        {
            using (SqliteCommand command = Command(connection, sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        private static int Execute(string sql, params object[] parameters)
        {
            using (SqliteConnection connection = OpenDatabase())
            {
                return Execute(connection, sql, parameters);
            }
        }

        /// <summary>
        /// Runs a query; parameters are given as name, value, name, value...
        /// </summary>
        private static List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params object[] parameters)
        {
            var rows = new List<T>();
            using (SqliteConnection connection = OpenDatabase())
            using (SqliteCommand command = Command(connection, sql, parameters))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    rows.Add(read(reader));
                }
            }
            return rows;
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, object[] parameters)
        {
            var command = new SqliteCommand(sql, connection);
            for (int i = 0; i < parameters.Length; i += 2)
            {
                command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
            }
            return command;
        }

        private static string Text(SqliteDataReader reader, string column)
        {
            object value = reader[column];
            return value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static DateTime? Time(SqliteDataReader reader, string column)
        {
            string value = Text(reader, column);
            return string.IsNullOrEmpty(value) ? (DateTime?)null : DateTime.Parse(value, CultureInfo.InvariantCulture);
        }

        private static string TimeText(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
