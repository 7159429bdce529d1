// Stand-in for Unity's Debug: log lines to stdout prefixed "[LOG] ", "[WRN] ", "[ERR] " (plain logs only when Verbose), all kept in Lines.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>Stand-in: print plain Log lines too (warnings and errors always print).</summary>
        public static bool Verbose;

        /// <summary>Stand-in: every line logged so far, with its prefix.</summary>
        public static readonly List<string> Lines = new List<string>();

        static void Write(string prefix, object message, bool print)
        {
            string line = prefix + (message == null ? "Null" : message.ToString());
            lock (Lines)
            {
                Lines.Add(line);
                if (print) Console.WriteLine(line);
            }
        }

        public static void Log(object message) => Write("[LOG] ", message, Verbose);
        public static void LogWarning(object message) => Write("[WRN] ", message, true);
        public static void LogError(object message) => Write("[ERR] ", message, true);
        public static void LogException(Exception exception) => Write("[ERR] ", exception, true);
    }
}
