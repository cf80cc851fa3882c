// Stand-in for the outside logging framework MT.Framework.LogManager, which can't be had here:
// only the members this program calls. Each call writes one line to standard error.
using System;

namespace MT.Framework.LogManager
{
    public enum LogLevel
    {
        Debug,
        Warning,
        Error
    }

    public static class MTLogger
    {
        public static void WriteLog(string message, LogLevel level)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message);
        }

        public static void WriteLog(string message, Exception ex, LogLevel level)
        {
            WriteLog(message + " (" + ex.GetType().Name + ": " + ex.Message + ")", level);
        }
    }
}
