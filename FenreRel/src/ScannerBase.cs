namespace FenreRel;

/// <summary>
/// Base class for file and project scanners that use the cloud and local file managers
/// </summary>
public abstract class ScannerBase(CloudFileManager cloudFileManager, CloudProjectManager cloudProjectManager, LocalFileManager localFileManager, FileEventProcessor eventProcessor, AppSettings appSettings, Func<ConflictResolutionStrategy> conflictResolutionStrategy)
{
    /// <summary>
    /// Every dependency is checked when the object is built, so subclasses can use these fields
    /// without null checks.
    /// </summary>
    protected readonly CloudFileManager _cloudFileManager = cloudFileManager ?? throw new ArgumentNullException(nameof(cloudFileManager));
    protected readonly CloudProjectManager _cloudProjectManager = cloudProjectManager ?? throw new ArgumentNullException(nameof(cloudProjectManager));
    protected readonly LocalFileManager _localFileManager = localFileManager ?? throw new ArgumentNullException(nameof(localFileManager));
    protected readonly FileEventProcessor _eventProcessor = eventProcessor ?? throw new ArgumentNullException(nameof(eventProcessor));
    protected readonly AppSettings _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
    protected CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Stored as a delegate so the current strategy is read each time it is needed rather than
    /// fixed at construction.
    /// </summary>
    protected readonly Func<ConflictResolutionStrategy> _conflictResolutionStrategy = conflictResolutionStrategy ?? throw new ArgumentNullException(nameof(conflictResolutionStrategy));
    protected Task? _scanTask;
    /// <summary>
    /// Only the Delete/BiDirectional properties log changes; these backing fields can still be set
    /// directly by subclasses without a log entry.
    /// </summary>
    protected bool _deleteCloudCopy;
    protected bool _biDirectionalSync;
    protected DateTime? _previousScanTimestamp = null;
    protected abstract string ScannerName { get; }
    protected abstract bool IsCloudScanner { get; }

    /// <summary>
    /// Event triggered when a conflict is resolved
    /// </summary>
    public event EventHandler<ConflictResolvedEventArgs>? ConflictResolved;
    /// <summary>
    /// Event triggered when a network error occurs during scanning
    /// </summary>
    public event EventHandler<Exception>? NetworkError;

    /// <summary>
    /// Gets the number of errors encountered while scanning.
    /// </summary>
    public int ErrorsEncountered { get; protected set; }

    /// <summary>
    /// The date and time of the most recent scan.
    /// </summary>
    protected DateTime _latestScanTimestamp = DateTime.MinValue;
    
    /// <summary>
    /// Gets the number of directories scanned.
    /// </summary>
    public int DirectoriesScanned { get; protected set; }
    /// <summary>
    /// Gets the number of files scanned.
    /// </summary>
    public int FilesScanned { get; protected set; }
    /// <summary>
    /// Gets the number of files enqueued.
    /// </summary>
    public int FilesEnqueued { get; protected set; }

    /// <summary>
    /// Gets a value indicating whether this scanner is currently running.
    /// </summary>
    public bool IsRunning => _scanTask != null && !_scanTask.IsCompleted;

    /// <summary>
    /// Gets the date and time of the most recent scan by this scanner.
    /// </summary>
    public DateTime LatestScanTimestamp => _latestScanTimestamp;

    /// <summary>
    /// Gets the Shuttle Vault LocalFileManager object.
    /// </summary>
    public LocalFileManager LocalFiles => _localFileManager;

    /// <summary>
    /// Gets the date and time of the previous scan by this scanner.
    /// </summary>
    public DateTime? PreviousScanTimestamp => _previousScanTimestamp;

    /// <summary>
    /// When enabled, orphaned files will also be deleted from the cloud (remote file system) and not just the local file system.
    /// </summary>
    public bool DeleteCloudCopy
    {
        get => _deleteCloudCopy;
        set
        {
            ActivityLog.LogDebug($"{ScannerName}.DeleteCloudCopy: Setting to {value}");
            _deleteCloudCopy = value;
        }
    }

    /// <summary>
    /// When enabled, changes detected in the local file system will be automatically synchronized to the cloud directory.
    /// </summary>
    public bool BiDirectionalSync
    {
        get => _biDirectionalSync;
        set
        {
            ActivityLog.LogDebug($"{ScannerName}.BiDirectionalSync: Setting to {value}");
            _biDirectionalSync = value;
        }
    }

    /// <summary>
    /// Stops the scanning operation if it's currently running.
    /// </summary>
    public void Stop()
    {
        if (!IsRunning)
        {
            ActivityLog.LogDebug($"{ScannerName} is not running");
            return;
        }

        ActivityLog.LogDebug($"Stopping {ScannerName}");
        // Cancellation is cooperative: the scan task has to watch this token for the stop to take
        // effect.
        _cancellationTokenSource?.Cancel();

        try
        {
            // Waits at most five seconds; if the task is still running after that, the references
            // are dropped anyway and the method reports the scanner as stopped.
            _scanTask?.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException ex)
        {
            ActivityLog.LogDebug($"{ScannerName} stopped (cancelled) - {ex.InnerException?.Message}");
        }

        // Disposed after the wait, so the task never sees its token source disposed while Stop is
        // still waiting on it.
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
        _scanTask = null;
        ActivityLog.LogDebug($"{ScannerName} successfully stopped");
    }

    /// <summary>
    /// Resets all statistics to zero.
    /// </summary>
    protected void ResetStatistics()
    {
        DirectoriesScanned = 0;
        FilesScanned = 0;
        FilesEnqueued = 0;
        ErrorsEncountered = 0;
    }

    /// <summary>
    /// Raises the ConflictResolved event.
    /// </summary>
    protected void RaiseConflictResolved(string fileName, ConflictResolutionStrategy strategy, FileSyncAction action, string message)
        => ConflictResolved?.Invoke(this, new ConflictResolvedEventArgs(fileName, strategy, action, message, IsCloudScanner));

    /// <summary>
    /// Raises the NetworkError event.
    /// </summary>
    protected void RaiseNetworkError(Exception exception) => NetworkError?.Invoke(this, exception);

    /// <summary>
    /// Checks if a file or directory is allowed based on its name or extension.
    /// </summary>
    /// <param name="fileNameOrPath">The full path to the file or directory.</param>
    /// <returns>True if the file is allowed; otherwise, false.</returns>
    protected static bool IsFileAllowed(string fileNameOrPath)
    {
        // Only the extension counts, so a directory with no extension passes only if
        // AllowedFileTypes allows an empty one.
        var extension = Path.GetExtension(fileNameOrPath);
        return AllowedFileTypes.IsExtensionAllowed(extension);
    }
}
