using System;
using System.Diagnostics;

namespace Jalmebex
{
    /// <summary>
    /// Event ids the log entries are filed under.
    /// </summary>
    public enum EventId
    {
        Application = 1,
        Service,
        Authentication
    }

    /// <summary>
    /// Writes to the Windows Event Log under the application's name, a source the installer creates.
    /// </summary>
    public static class Logger
    {
        private static readonly string Source = Properties.jalmeBexLink.Default.Application;

        /// <summary>
        /// Tells whether the event source exists; a source that cannot be looked up counts as missing.
        /// </summary>
        public static bool Exists()
        {
            try
            {
                return EventLog.SourceExists(Source);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void Info(string message, byte[] data = null, EventId id = EventId.Application)
        {
            Write(message, EventLogEntryType.Information, id, data);
        }

        public static void Info(string message, EventId id)
        {
            Write(message, EventLogEntryType.Information, id, null);
        }

        public static void Error(string message, EventId id = EventId.Application)
        {
            Write(message, EventLogEntryType.Error, id, null);
        }

        public static void Error(string message, Exception exception, EventId id)
        {
            Write(message + ": " + exception, EventLogEntryType.Error, id, null);
        }

        /// <summary>
        /// Logging never stops the program: without the source (see Exists) the entry is dropped.
        /// </summary>
        private static void Write(string message, EventLogEntryType type, EventId id, byte[] data)
        {
            try
            {
                EventLog.WriteEntry(Source, message, type, (int)id, 0, data);
            }
            catch (Exception)
            {
            }
        }
    }
}
