using PrilaLia;
using System;
using System.IO;

namespace Logging
{
    /// <summary>
    /// Appends one line a call to the day's log file in the folder that ConfigUtil.GetLogFolder
    /// gives, creating the folder when missing.
    /// </summary>
    public static class Logger
    {
        private static readonly object logLock = new object();

        public static void LogInfo(string message)
        {
            lock (logLock)
            {
                string folder = ConfigUtil.GetLogFolder();
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "Log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt"),
                    DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }

        public static void LogInfo(Exception ex)
        {
            LogInfo(ex.ToString().Replace(Environment.NewLine, " "));
        }
    }
}
