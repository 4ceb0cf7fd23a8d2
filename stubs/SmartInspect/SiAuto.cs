// Stand-in for Gurock SmartInspect, the logging library that NuGet does not serve.
// Only the members that the project calls; each call writes one line (level, title, value)
// to System.Diagnostics.Trace (Mono prints it with MONO_TRACE_LISTENER=Console.Error).
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Linq;

namespace Gurock.SmartInspect
{
    public enum Level
    {
        Debug,
        Verbose,
        Message
    }

    public static class SiAuto
    {
        public static readonly Session Main = new Session();
    }

    public class Session
    {
        public void EnterThread(Level Level, string Title) { Log(Level, "Enter thread", Title); }

        public void LeaveThread(Level Level, string Title) { Log(Level, "Leave thread", Title); }

        public void LogMessage(string Title) { Log(Level.Message, Title, string.Empty); }

        public void LogObject(string Title, object Instance) { LogObject(Level.Message, Title, Instance); }

        public void LogObject(Level Level, string Title, object Instance) { Log(Level, Title, Instance?.ToString()); }

        public void LogString(Level Level, string Title, string Value) { Log(Level, Title, Value); }

        public void LogCollection(Level Level, string Title, IEnumerable Collection)
        {
            Log(Level, Title, string.Join(", ", Collection.Cast<object>()));
        }

        public void LogDataTable(Level Level, string Title, DataTable Table)
        {
            Log(Level, Title, string.Join("; ", Table.Rows.Cast<DataRow>().Select(Row => string.Join(", ", Row.ItemArray))));
        }

        public void LogException(string Title, Exception Exception) { Log(Level.Message, Title, Exception.ToString()); }

        /// <summary>
        /// Every call is written out whatever its level, unlike SmartInspect, which logs nothing
        /// while its SmartInspect instance is disabled and drops entries below the configured
        /// level.
        /// </summary>
        private static void Log(Level Level, string Title, string Value)
        {
            Trace.WriteLine(string.Format("[{0}] {1}: {2}", Level, Title, Value));
        }
    }
}
