// Stand-in for the VintaSoft WPF TWAIN SDK, which no registry here serves: licence registration
// and the TWAIN debug log.
using System;
using System.IO;

namespace Vintasoft.WpfTwain
{
    /// <summary>
    /// Global SDK settings.
    /// </summary>
    public static class TwainGlobalSettings
    {
        /// <summary>
        /// Registers the SDK. The stand-in can check no licence key, so it accepts none: the SDK
        /// stays unregistered whatever is passed.
        /// </summary>
        public static void Register(string user, string email, string key)
        {
            RegisteredUser = user;
        }

        /// <summary>
        /// The user of the last registration attempt.
        /// </summary>
        internal static string RegisteredUser { get; private set; }
    }

    /// <summary>
    /// The TWAIN debug log.
    /// </summary>
    public static class TwainEnvironment
    {
        private static readonly object m_lock = new object();
        private static StreamWriter m_writer;

        /// <summary>
        /// Whether the debug log is written.
        /// </summary>
        public static bool IsDebuggingEnabled => m_writer != null;

        /// <summary>
        /// Detail of the debug log.
        /// </summary>
        public static DebugLevel DebugLevel { get; set; }

        /// <summary>
        /// Starts appending the debug log to a file; fails as file access does.
        /// </summary>
        public static void EnableDebugging(string path)
        {
            StreamWriter writer = new StreamWriter(path, true) { AutoFlush = true };
            lock (m_lock)
            {
                m_writer?.Dispose();
                m_writer = writer;
            }
            WriteDebugLine("TWAIN debugging enabled.");
        }

        /// <summary>
        /// Stops writing the debug log.
        /// </summary>
        public static void DisableDebugging()
        {
            lock (m_lock)
            {
                m_writer?.Dispose();
                m_writer = null;
            }
        }

        /// <summary>
        /// Writes a line to the debug log when debugging is on.
        /// </summary>
        internal static void WriteDebugLine(string text)
        {
            lock (m_lock)
            {
                m_writer?.WriteLine("{0:O} {1}", DateTime.Now, text);
            }
        }
    }
}
