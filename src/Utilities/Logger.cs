using System;
using System.IO;

namespace ObviVo.Utilities
{
    /// <summary>
    /// Each name (an app session ID, or "WebSocketAppLog") has its own file, Logs/&lt;name&gt;.log
    /// beside the program.
    /// </summary>
    public static class Logger
    {
        private static readonly object fileLock = new object();
        private static readonly string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

        public static void WriteString(string name, string message, bool isError = false)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + (isError ? " ERROR " : " ") + message + Environment.NewLine;
            lock (fileLock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, (string.IsNullOrEmpty(name) ? "WebSocketAppLog" : name) + ".log"), line);
            }
        }
    }
}
