/*
 * Debug output always goes to the console and reaches the event log only when the Debug setting is
 * on, while WriteLog always writes an error entry.
 */
using System;
using System.Diagnostics;

namespace DrariVan
{
    public static class Log
    {
        public static void Debug(string message)
        {
            Console.WriteLine(message);
            if (Configuration.Settings.Debug)
                EventLog.WriteEntry("Batch Timer - Debug", message, EventLogEntryType.Information);
        }
        public static void WriteLog(string message)
        {
            EventLog.WriteEntry("Batch Timer", message, EventLogEntryType.Error);
        }
    }
}
