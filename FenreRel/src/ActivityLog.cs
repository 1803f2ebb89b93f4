using System;
using System.Collections.Generic;
using System.IO;

namespace FenreRel
{
    /// <summary>
    /// Static activity log for tracking application events.
    /// Centralizes all logging with file persistence and entry limits.
    /// </summary>
    public static class ActivityLog
    {
        /// <summary>
        /// Holds the newest entries in insertion order, oldest at index 0. It is guarded by _lock,
        /// and file access is guarded separately by _fileLock, so in-memory readers never wait on
        /// disk I/O.
        /// </summary>
        private static readonly List<ActivityLogEntry> _entries = new List<ActivityLogEntry>();
        private static readonly object _lock = new object();
        private static readonly object _fileLock = new object();

        // Configuration
        public const int MaxEntries = 5000;
        private const int PurgeCount = 100;
        private const string AppName = "FenreRel";
        private const string LogFileName = "activity.log";
        private const string OldLogFileName = "activity.old.log";
        private const long MaxLogFileSize = 10 * 1024 * 1024; // 10MB

        /// <summary>
        /// Event raised when an entry is added.
        /// </summary>
        public static event EventHandler<ActivityLogEntry>? EntryAdded;

        /// <summary>
        /// Event raised when the log is cleared.
        /// </summary>
        public static event EventHandler? LogCleared;

        /// <summary>
        /// Gets the path to the log file.
        /// </summary>
        public static string LogFilePath
        {
            get
            {
                // Reading this property creates the folder as a side effect, so every write and
                // clear first ensures the directory exists.
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string appFolder = Path.Combine(localAppData, AppName);
                if (!Directory.Exists(appFolder))
                {
                    Directory.CreateDirectory(appFolder);
                }
                return Path.Combine(appFolder, LogFileName);
            }
        }

        /// <summary>
        /// Clears all log entries from memory.
        /// </summary>
        public static void Clear()
        {
            lock (_lock)
            {
                _entries.Clear();
            }
            // Raised outside the lock. Only the in-memory list is cleared, and the file on disk is
            // left untouched.
            LogCleared?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Clears all log entries from the file.
        /// </summary>
        public static void ClearLogFile()
        {
            try
            {
                // Uses the same lock as writing, so a concurrent append cannot recreate the file
                // between the two deletes.
                lock (_fileLock)
                {
                    string logPath = LogFilePath;
                    if (File.Exists(logPath))
                    {
                        File.Delete(logPath);
                    }
                    // Also delete old log file if exists
                    string oldLogPath = Path.Combine(Path.GetDirectoryName(logPath) ?? "", OldLogFileName);
                    if (File.Exists(oldLogPath))
                    {
                        File.Delete(oldLogPath);
                    }
                }
            }
            catch
            {
                // Ignore file deletion errors
            }
        }

        /// <summary>
        /// Gets the number of log entries.
        /// </summary>
        public static int Count
        {
            get
            {
                lock (_lock)
                {
                    return _entries.Count;
                }
            }
        }

        /// <summary>
        /// Exports all log entries to a string.
        /// </summary>
        public static string ExportToString()
        {
            // Works from a snapshot, so entries added during the export do not appear and the
            // header count matches the lines written.
            var entries = GetEntries();
            var lines = new List<string>
            {
                $"{AppInfo.AppDisplayName} - Activity Log",
                $"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                $"Total Entries: {entries.Count}",
                new string('-', 80),
                ""
            };

            foreach (var entry in entries)
            {
                lines.Add(entry.ToString());
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Gets all log entries (copy).
        /// </summary>
        public static List<ActivityLogEntry> GetEntries()
        {
            lock (_lock)
            {
                // Returns a snapshot so callers can enumerate it while other threads keep logging.
                return new List<ActivityLogEntry>(_entries);
            }
        }

        /// <summary>
        /// Accepts a debug message; debug messages are not recorded.
        /// </summary>
        public static void LogDebug(string message)
        {
        }

        /// <summary>
        /// Logs an error message.
        /// </summary>
        public static void LogError(string message)
        {
            AddEntry(ActivityLogLevel.Error, message);
        }

        /// <summary>
        /// Logs an info message.
        /// </summary>
        public static void LogInfo(string message)
        {
            AddEntry(ActivityLogLevel.Info, message);
        }

        /// <summary>
        /// Logs a success message.
        /// </summary>
        public static void LogSuccess(string message)
        {
            AddEntry(ActivityLogLevel.Success, message);
        }

        /// <summary>
        /// Logs a warning message.
        /// </summary>
        public static void LogWarning(string message)
        {
            AddEntry(ActivityLogLevel.Warning, message);
        }

        private static void AddEntry(ActivityLogLevel level, string message)
        {
            var entry = new ActivityLogEntry(level, message);

            lock (_lock)
            {
                _entries.Add(entry);

                // Enforce max entries limit
                if (_entries.Count > MaxEntries)
                {
                    // Once the count exceeds MaxEntries, a block of up to PurgeCount oldest
                    // entries is dropped rather than one per add. For example, at 5001 entries,
                    // Min(100, 5001-5000+100) = 100 are removed, leaving 4901, so the purge runs
                    // again only after 100 more adds.
                    int removeCount = Math.Min(PurgeCount, _entries.Count - MaxEntries + PurgeCount);
                    // Keeps RemoveRange within the list bounds even if PurgeCount were ever set
                    // above the current count.
                    removeCount = Math.Min(removeCount, _entries.Count);
                    _entries.RemoveRange(0, removeCount);
                }
            }

            // Write to file (outside lock to avoid blocking)
            WriteEntryToFile(entry);

            // Raised after the file write and outside _lock, so handlers can call GetEntries or
            // Count without deadlocking. Handlers run on the logging thread.
            EntryAdded?.Invoke(null, entry);
        }

        private static void WriteEntryToFile(ActivityLogEntry entry)
        {
            try
            {
                lock (_fileLock)
                {
                    string logPath = LogFilePath;

                    // Check file size and rotate if needed
                    if (File.Exists(logPath))
                    {
                        var fileInfo = new FileInfo(logPath);
                        // Rotation happens before appending, so the file can exceed the limit by
                        // up to one entry before it is rotated on the next write.
                        if (fileInfo.Length > MaxLogFileSize)
                        {
                            RotateLogFile(logPath);
                        }
                    }

                    // Append entry to file
                    File.AppendAllText(logPath, entry.ToString() + Environment.NewLine);
                }
            }
            catch
            {
                // Ignore file write errors to prevent logging from breaking the app
            }
        }

        private static void RotateLogFile(string logPath)
        {
            try
            {
                string directory = Path.GetDirectoryName(logPath) ?? "";

                string oldLogPath = Path.Combine(directory, OldLogFileName);

                // Delete previous old log file if exists
                if (File.Exists(oldLogPath))
                {
                    File.Delete(oldLogPath);
                }

                // Rename current log to old log
                File.Move(logPath, oldLogPath);
            }
            catch
            {
                // If rotation fails, just delete the file
                try
                {
                    // Deleting the current log on a failed rotation loses its contents, but it
                    // stops an oversized file from growing without bound.
                    File.Delete(logPath);
                }
                catch
                {
                    // Ignore
                }
            }
        }
    }
}
