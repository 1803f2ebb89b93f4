/*
 * Declares plain enumerations for log levels, themes, conflict-resolution strategies, file sync
 * actions, file-system event kinds and sync phases. None sets explicit values, so each member's
 * underlying number is its zero-based position and reordering members changes those numbers.
 */
namespace FenreRel
{
    public enum ActivityLogLevel
    {
        Info,
        Success,
        Warning,
        Error,
        Debug
    }

    public enum AppTheme
    {
        Day,
        Night,
        System
    }

    public enum ConflictResolutionStrategy
    {
        /// <summary>
        /// KeepNewest is value 0, so it is what an unset field of this type holds.
        /// </summary>
        KeepNewest,
        KeepLocal,
        KeepCloud,
        KeepBoth  
    }

    public enum FileSyncAction
    {
        Upload,
        Download,
        DeleteLocal,
        DeleteCloud,
        Update,
        CreateConflictCopy
    }

    public enum FileSystemEventType
    {
        Changed,
        Created,
        Deleted,
        Renamed,
        Syncing,
        MetadataChanged
    }

    public enum SyncPhase
    {
        CloudScanStarting,
        CloudScanCompleted,
        LocalScanStarting,
        LocalScanCompleted,
        FileWatchingStarted,
        PeriodicCloudScanStarting,
        PeriodicCloudScanCompleted
    }
}
