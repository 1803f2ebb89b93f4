/*
 * Records a sync operation that failed, with its paths, its action and the error message. It is
 * built either from a cloud file or from a local path alone.
 */
namespace FenreRel;

public class FailedItem
{
    /// <summary>
    /// Each instance gets a fresh identifier at construction.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    // Cloud item properties
    public string FileId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;

    // Local file properties
    public string LocalPath { get; set; } = string.Empty;
    public string CloudPath { get; set; } = string.Empty;

    // Failure details
    public string ErrorMessage { get; set; } = string.Empty;
    /// <summary>
    /// Set to the construction time in UTC unless overwritten.
    /// </summary>
    public DateTime FailedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Starts at zero and LastRetryAt starts null; nothing here changes them.
    /// </summary>
    public int RetryCount { get; set; } = 0;

    // Sync action
    public FileSyncAction FailedAction { get; set; }
    public DateTime? LastRetryAt { get; set; }

    // Cloud file stored directly (no reconstruction needed)
    public CloudFile? CloudFile { get; set; }

    /// <summary>
    /// Keeps the same CloudFile instance, alongside copies of its id, name and full path.
    /// </summary>
    public static FailedItem FromCloudFile(CloudFile cloudFile, string localPath, FileSyncAction action, string errorMessage)
    {
        return new FailedItem
        {
            FileId = cloudFile.Id,
            FileName = cloudFile.Name,
            LocalPath = localPath,
            CloudPath = cloudFile.FullPath,
            FailedAction = action,
            ErrorMessage = errorMessage,
            CloudFile = cloudFile
        };
    }

    /// <summary>
    /// Leaves FileId and CloudPath empty and CloudFile null; e.g. "docs/a.txt" gives FileName
    /// "a.txt".
    /// </summary>
    public static FailedItem FromLocalFile(string localPath, FileSyncAction action, string errorMessage)
    {
        return new FailedItem
        {
            FileName = Path.GetFileName(localPath),
            LocalPath = localPath,
            FailedAction = action,
            ErrorMessage = errorMessage
        };
    }
}
