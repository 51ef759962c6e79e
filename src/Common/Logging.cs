using System;
using System.Diagnostics;

namespace MelnoTec.Common
{
    /// <summary>
    /// Writes log lines to <see cref="Trace"/>, one line per call, led by the level.
    /// </summary>
    public static class Logging
    {
        public static void WriteDebug(string format, params object[] args)
        {
            Write("DEBUG", format, args);
        }

        public static void WriteInfo(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void WriteWarn(string format, params object[] args)
        {
            Write("WARN", format, args);
        }

        public static void WriteError(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public static void WriteException(Exception ex)
        {
            Write("ERROR", ex.ToString(), null);
        }

        /// <summary>
        /// Formats the message only when arguments are given, so a message with braces and no
        /// arguments is written as it is.
        /// </summary>
        private static void Write(string level, string format, object[] args)
        {
            string message = args?.Length > 0 ? string.Format(format, args) : format;
            Trace.WriteLine(level + ": " + message);
        }
    }
}
