/*
 * Holds one unchangeable log record stamped with local time when built; its ToString text is the
 * line the activity log writes and exports.
 */
using System;

namespace FenreRel
{
    /// <summary>
    /// Represents a single entry in the activity log.
    /// </summary>
    public class ActivityLogEntry
    {
        public DateTime Timestamp { get; }
        public ActivityLogLevel Level { get; }
        public string Message { get; }

        public ActivityLogEntry(ActivityLogLevel level, string message)
        {
            Timestamp = DateTime.Now;
            Level = level;
            // A null message is stored as empty, so Message is never null.
            Message = message ?? string.Empty;
        }

        public override string ToString()
        {
            return $"[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level}] {Message}";
        }
    }
}
