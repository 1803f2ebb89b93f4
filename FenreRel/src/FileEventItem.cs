/*
 * Describes one queued file event, from the local file system or from the cloud. Two factories
 * mark the source and fill the timestamp differently: from the file's last write time, or from the
 * cloud file.
 */
namespace FenreRel;

public class FileEventItem
{
    public FileSystemEventType EventType { get; set; }
    public string FullPath { get; set; } = string.Empty;
    public string? OldPath { get; set; }
    /// <summary>
    /// Compared with the cloud file's UpdatedAt when a rename is processed.
    /// </summary>
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// CreateLocalFileItem sets this true and CreateCloudFileItem sets it false.
    /// </summary>
    public bool IsLocalSource { get; set; }
    public FileSyncAction? SyncAction { get; set; }
    public CloudFile? CloudFile { get; set; }

    public static FileEventItem CreateLocalFileItem(FileSystemEventType eventType, string fullPath,
        string? oldPath = null, FileSyncAction? syncAction = null)
    {
        // The catch only logs and rethrows, so callers still get the exception; new FileInfo
        // throws, for instance, on an empty path.
        try
        {
            // The timestamp comes from the path as it is now, so a rename keeps the file's time.
            // A file that is already gone gives the 1601 placeholder instead of throwing.
            var fileInfo = new FileInfo(fullPath);
            return new FileEventItem
            {
                EventType = eventType,
                FullPath = fullPath,
                OldPath = oldPath,
                Timestamp = fileInfo.LastWriteTimeUtc,
                IsLocalSource = true,
                SyncAction = syncAction
            };
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug("Error - " + ex.Message);
            
            throw;
        }
    }
    /// <summary>
    /// Timestamp is the cloud file's UpdatedAt, or the current UTC time when no cloud file is
    /// given.
    /// </summary>
    public static FileEventItem CreateCloudFileItem(FileSystemEventType eventType, string fullPath,
        string? oldPath = null, FileSyncAction? syncAction = null, CloudFile? cloudFile = null)
    {
        try
        {
            return new FileEventItem
            {
                EventType = eventType,
                FullPath = fullPath,
                OldPath = oldPath,
                Timestamp = cloudFile?.UpdatedAt ?? DateTime.UtcNow,
                IsLocalSource = false,
                SyncAction = syncAction,
                CloudFile = cloudFile
            };
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug("Error - " + ex.Message);
            
            throw;
        }
    }
}
