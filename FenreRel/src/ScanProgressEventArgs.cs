/*
 * Defines read-only event-argument classes for scan phase changes with counters, scan progress
 * with a derived percentage, conflict resolutions and file-watcher errors. Each class sets its
 * properties once in the constructor and exposes only getters, so handlers receive values that
 * cannot change after the event is raised.
 */
using System;

namespace FenreRel
{
    public class ScanPhaseChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Every counter defaults to zero and the message to null, so a caller can pass just the
        /// phase plus whichever counts apply.
        /// </summary>
        public ScanPhaseChangedEventArgs(
            SyncPhase phase,
            int filesScanned = 0,
            int filesEnqueued = 0,
            int projectsScanned = 0,
            string? message = null,
            int conflictsResolved = 0)
        {
            Phase = phase;
            FilesScanned = filesScanned;
            FilesEnqueued = filesEnqueued;
            ProjectsScanned = projectsScanned;
            ConflictsResolved = conflictsResolved;
            Message = message;
        }

        public SyncPhase Phase { get; }

        public int FilesScanned { get; }

        public int FilesEnqueued { get; }

        public int ProjectsScanned { get; }

        public int ConflictsResolved { get; }

        public string? Message { get; }
    }

    public class ScanProgressEventArgs : EventArgs
    {
        public ScanProgressEventArgs(SyncPhase phase, int filesProcessed, int totalFiles, int filesEnqueued)
        {
            Phase = phase;
            FilesProcessed = filesProcessed;
            TotalFiles = totalFiles;
            FilesEnqueued = filesEnqueued;
        }

        public SyncPhase Phase { get; }

        public int FilesProcessed { get; }

        public int TotalFiles { get; }

        public int FilesEnqueued { get; }

        /// <summary>
        /// Returns -1 when TotalFiles is zero or negative, which avoids dividing by zero. Otherwise
        /// the 100.0 makes the arithmetic floating-point, so large counts cannot overflow int, and
        /// the cast truncates: 7 of 9 gives 77.7, reported as 77.
        /// </summary>
        public int ProgressPercent => TotalFiles > 0
            ? (int)((FilesProcessed * 100.0) / TotalFiles)
            : -1;
    }

    public class ConflictResolvedEventArgs : EventArgs
    {
        public ConflictResolvedEventArgs(
            string fileName,
            ConflictResolutionStrategy strategy,
            FileSyncAction action,
            string message,
            bool isFromCloud)
        {
            FileName = fileName;
            Strategy = strategy;
            Action = action;
            Message = message;
            IsFromCloud = isFromCloud;
        }

        public string FileName { get; }

        public ConflictResolutionStrategy Strategy { get; }

        public FileSyncAction Action { get; }

        public string Message { get; }

        public bool IsFromCloud { get; }
    }

    public class FileWatcherErrorEventArgs : EventArgs
    {
        public Exception Exception { get; }

        public bool IsBufferOverflow { get; }

        public FileWatcherErrorEventArgs(Exception exception)
        {
            Exception = exception;
            // FileSystemWatcher reports InternalBufferOverflowException when its internal buffer
            // fills and change notifications are lost. The is check also matches any subclass of
            // that exception.
            IsBufferOverflow = exception is System.IO.InternalBufferOverflowException;
        }
    }
}
