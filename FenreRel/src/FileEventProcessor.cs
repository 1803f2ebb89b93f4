/*
 * Runs one background loop that drains a concurrent queue of FileEventItems. The loop spaces items
 * by a rate limit and dispatches each by event type to uploads, deletions, renames, project
 * creation, metadata updates or explicit sync actions. EnqueueEvent and the loop share a set of
 * pending keys under a lock. A key is added on enqueue and removed as soon as its item is
 * dequeued, so duplicates are dropped only while an item waits. The constructor starts the loop at
 * once; Stop cancels and waits, Start rebuilds the token source, and Reset also empties the queue
 * and the key set.
 */
using System.Collections.Concurrent;
using System.Net.Http;

namespace FenreRel;

public class FileEventProcessor
{
    private readonly ConcurrentQueue<FileEventItem> _eventQueue;
    /// <summary>
    /// Not readonly because Start swaps in a new source after a stop; a cancelled source cannot be
    /// reset.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;
    private Task? _processorTask;
    /// <summary>
    /// Clamped to at least 1 by the constructor.
    /// </summary>
    private readonly int _maxEventsPerSecond;
    /// <summary>
    /// Minimum gap between items: 1000 ms divided by the rate, so 4 per second gives 250 ms.
    /// </summary>
    private readonly TimeSpan _minDelayBetweenEvents;
    /// <summary>
    /// Guards _lastProcessedTime, which the worker reads before each wait and writes after it.
    /// </summary>
    private readonly object _rateLimitLock = new();
    /// <summary>
    /// Starts at MinValue so the first item never waits.
    /// </summary>
    private DateTime _lastProcessedTime;

    // Track enqueued events to skip duplicate downloads; a delete never shares a key with a change
    private readonly HashSet<(string TargetPath, FileSyncAction? Action, bool IsDelete)> _pendingEvents = new();
    /// <summary>
    /// Protects _pendingEvents, a HashSet shared by the enqueuing threads and the worker.
    /// </summary>
    private readonly object _pendingEventsLock = new();

    private readonly CloudFileManager _cloudFileManager;
    private readonly CloudProjectManager _cloudProjectManager;
    private readonly LocalFileManager _localFileManager;
    private readonly AppSettings _appSettings;

    /// <summary>
    /// Raised on the worker thread for an HttpRequestException, thrown directly or as the inner
    /// exception; the loop then goes on to the next item.
    /// </summary>
    public event EventHandler<Exception>? NetworkError;
    /// <summary>
    /// Raised on the worker thread after an item is processed and the queue is found empty, not
    /// while the loop is idly polling.
    /// </summary>
    public event EventHandler? QueueEmpty;
    /// <summary>
    /// Raised on the caller's thread after each accepted enqueue; a rejected duplicate does not
    /// raise it.
    /// </summary>
    public event EventHandler? QueueItemAdded;

    public FileEventProcessor(CloudFileManager cloudFileManager, CloudProjectManager cloudProjectManager, LocalFileManager localFileManager, AppSettings appSettings)
        : this(cloudFileManager, cloudProjectManager, localFileManager, appSettings, 1) // Default: 1 event per second
    {
    }

    public FileEventProcessor(CloudFileManager cloudFileManager, CloudProjectManager cloudProjectManager, LocalFileManager localFileManager, AppSettings appSettings, int maxEventsPerSecond)
    {
        _cloudFileManager = cloudFileManager ?? throw new ArgumentNullException(nameof(cloudFileManager));
        _cloudProjectManager = cloudProjectManager ?? throw new ArgumentNullException(nameof(cloudProjectManager));
        _localFileManager = localFileManager ?? throw new ArgumentNullException(nameof(localFileManager));
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        _eventQueue = new ConcurrentQueue<FileEventItem>();
        _cancellationTokenSource = new CancellationTokenSource();
        // A zero or negative rate falls back to 1, which also keeps the division below from
        // dividing by zero.
        _maxEventsPerSecond = maxEventsPerSecond > 0 ? maxEventsPerSecond : 1;
        _minDelayBetweenEvents = TimeSpan.FromMilliseconds(1000.0 / _maxEventsPerSecond);
        _lastProcessedTime = DateTime.MinValue;
        // The loop starts here, so a new processor is already running and Start is only needed
        // after Stop.
        _processorTask = Task.Run(() => ProcessQueueAsync(_cancellationTokenSource.Token));
    }

    /// <summary>
    /// Returns false and queues nothing while an item with the same key still waits. Created,
    /// Changed and Renamed all have IsDelete false, so e.g. a Changed whose path and SyncAction
    /// match a still-queued Created is dropped. The key is added under the lock before enqueuing,
    /// so two threads racing with one key cannot both pass.
    /// </summary>
    public bool EnqueueEvent(FileEventItem item)
    {
        // Generate event key
        var eventKey = EventKey(item);
        
        // Check if event already enqueued
        lock (_pendingEventsLock)
        {
            if (_pendingEvents.Contains(eventKey))
            {
                ActivityLog.LogDebug($"Skipped duplicate event for {item.FullPath}");
                return false;
            }
            
            // Track as pending
            _pendingEvents.Add(eventKey);
        }

        _eventQueue.Enqueue(item);
        
        ActivityLog.LogDebug($"Successfully enqueued {item.EventType} - {item.SyncAction} for {item.FullPath} (Queue size: {_eventQueue.Count})");
        
        QueueItemAdded?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// The key under which an item is tracked while queued; a delete never shares it with a change.
    /// </summary>
    private static (string TargetPath, FileSyncAction? Action, bool IsDelete) EventKey(FileEventItem item)
        => (item.FullPath, item.SyncAction, item.EventType == FileSystemEventType.Deleted);

    public int MaxEventsPerSecond => _maxEventsPerSecond;

    public double MinDelayBetweenEventsMs => _minDelayBetweenEvents.TotalMilliseconds;

    public int QueueSize => _eventQueue.Count;

    public FileEventItem[] GetQueueItems() => _eventQueue.ToArray();

    /// <summary>
    /// After Stop, the cancelled token alone makes this false, even while the task is still winding
    /// down.
    /// </summary>
    public bool IsRunning => _processorTask != null && !_processorTask.IsCompleted && !_cancellationTokenSource.IsCancellationRequested;

    public void Start()
    {
        ActivityLog.LogDebug("Starting event processor");
        
        if (IsRunning)
        {
            ActivityLog.LogDebug("Already running, skipping");
            return;
        }
        
        // Create fresh CancellationTokenSource if needed
        if (_cancellationTokenSource.IsCancellationRequested)
        {
            // A cancelled source cannot be un-cancelled, so a fresh one is made; Stop has usually
            // disposed the old one already, and disposing again does nothing.
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = new CancellationTokenSource();
        }
        
        // The new loop picks up whatever is still queued, including an item put back when the
        // previous run was cancelled during its wait.
        _processorTask = Task.Run(() => ProcessQueueAsync(_cancellationTokenSource.Token));
        ActivityLog.LogInfo("File Event Processor: Started.");
        ActivityLog.LogDebug("Successfully started event processor");
    }

    public void Stop()
    {
        ActivityLog.LogDebug("Starting stop operation");
        try
        {
            // Cancel throws ObjectDisposedException when Stop already ran with no Start in
            // between, hence the early return.
            _cancellationTokenSource.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already disposed, just log and return
            ActivityLog.LogDebug("CancellationTokenSource already disposed, skipping stop");
            return;
        }
        
        try
        {
            // Waits at most five seconds; Stop then disposes the source whether or not the loop
            // has finished, and a faulted loop surfaces as AggregateException.
            _processorTask?.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException ex)
        {
            ActivityLog.LogDebug("Error waiting for task - " + ex.Message);
        }
        
        _cancellationTokenSource.Dispose();
        ActivityLog.LogDebug("Successfully stopped event processor");
        // Note: We keep Start() simple - processor can be restarted by calling Start() again
    }

    public void Reset()
    {
        ActivityLog.LogDebug($"Starting reset operation with {_eventQueue.Count} pending events");
        
        // Stop the processor
        if (!_cancellationTokenSource.IsCancellationRequested)
        {
            // Skipped when the source is already cancelled, because a second Stop would return
            // early on the disposed source.
            Stop();
        }
        
        // Clear the queue
        while (_eventQueue.TryDequeue(out _))
        {
            // Just discard events
        }
        
        // Clear pending events tracker
        lock (_pendingEventsLock)
        {
            // Cleared after the queue so no key is left for an item that was discarded.
            _pendingEvents.Clear();
        }
        
        // Restart
        Start();
        ActivityLog.LogInfo("File Event Processor: Reset complete, queue cleared.");
        ActivityLog.LogDebug("Successfully reset event processor");
    }

    /// <summary>
    /// Computes the wait under the lock, sleeps outside it, then stamps the time. With a 250 ms gap
    /// and 100 ms since the last stamp, it waits 150 ms. The stamp is taken before the item is
    /// processed, so processing time counts toward the gap: after a 2-second upload the next item
    /// does not wait.
    /// </summary>
    private async Task ApplyRateLimitAsync(CancellationToken cancellationToken)
    {
        TimeSpan delayNeeded;
        
        lock (_rateLimitLock)
        {
            var timeSinceLastProcess = DateTime.UtcNow - _lastProcessedTime;
            delayNeeded = timeSinceLastProcess < _minDelayBetweenEvents
                ? _minDelayBetweenEvents - timeSinceLastProcess
                : TimeSpan.Zero;
        }
        
        if (delayNeeded > TimeSpan.Zero)
        {
            // Throws OperationCanceledException on Stop; the caller then puts the item back on the
            // queue.
            await Task.Delay(delayNeeded, cancellationToken);
        }
        
        lock (_rateLimitLock)
        {
            _lastProcessedTime = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Carries out an explicit sync instruction. Update does nothing, a null SyncAction matches no
    /// case, and DeleteCloud ignores the response, yet each still reaches the final success log;
    /// only a refused upload returns early.
    /// </summary>
    private async Task PerformSyncEventAsync(FileEventItem item, CancellationToken cancellationToken)
    {
        ActivityLog.LogDebug($"Starting sync action {item.SyncAction} for {item.FullPath}");
        
        switch (item.SyncAction)
        {
            case FileSyncAction.Update:
                break;

            case FileSyncAction.Download:
                if (item.CloudFile != null && item.FullPath != null)
                {
                    try
                    {
                        await _cloudFileManager.DownloadAsync(item.CloudFile, item.FullPath, cancellationToken);
                       
                        // The local manager learns of the file only after the download succeeds; a
                        // failed download is logged and not retried here.
                        _localFileManager.AddFile(item.FullPath);
                        
                        ActivityLog.LogDebug($"Successfully completed download for {item.FullPath}");
                    }
                    catch (Exception ex)
                    {
                        ActivityLog.LogDebug("Error - download failed: " + ex.Message);
                    }
                }
                break;

            case FileSyncAction.Upload:
                if (item.FullPath != null)
                {
                    // Upload exceptions are not caught here; they reach the loop's handlers, which
                    // are what raise NetworkError. A refused upload is logged as failed.
                    var uploadResponse = await _cloudFileManager.UploadAsync(item.CloudFile, item.FullPath, cancellationToken);
                    if (!uploadResponse.IsSuccess)
                    {
                        ActivityLog.LogDebug("Error - upload failed: " + uploadResponse.ErrorMessage);
                        return;
                    }
                }
                break;

            case FileSyncAction.DeleteLocal:
                if (item.FullPath != null)
                {                    
                    // Runs synchronously; any exception it throws reaches the loop's handlers.
                    _localFileManager.DeleteFile(item.FullPath);                    
                }
                break;

            case FileSyncAction.DeleteCloud:
                if (item.CloudFile != null)
                    await _cloudFileManager.DeleteByIdAsync(item.CloudFile.Id, cancellationToken);
                break;

        }
        
        ActivityLog.LogDebug($"Successfully processed sync action {item.SyncAction}");
    }

    /// <summary>
    /// Process directory created event for a watched folder.
    /// Handles project creation or local renames of an existing project.
    /// </summary>
    private async Task ProcessDirectoryCreatedAsync(FileEventItem item, CancellationToken cancellationToken)
    {
        var fileName = Path.GetFileName(item.FullPath);

        // Returns quietly if the folder is gone by the time the item is processed.
        if (!Directory.Exists(item.FullPath))
            return;

        ActivityLog.LogDebug("Processing creation event for directory: " + fileName);

        try
        {
            // Derive relative path from document path (doesn't depend on local instance)
            var documentPath = AppInfo.VaultDocumentPath + "\\";
            var relativePath = item.FullPath;
            if (item.FullPath.StartsWith(documentPath, StringComparison.OrdinalIgnoreCase))
            {
                relativePath = item.FullPath[documentPath.Length..];
            }
            var segments = relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // Skip if project already exists (e.g. created by the move/rename handler milliseconds ago)
            var existingProject = _cloudProjectManager.FindByPath(item.FullPath);
            if (existingProject != null)
            {
                return;
            }

            // Check if this is a local rename (path changed but project metadata is the same)
            if (await _cloudProjectManager.TryRenameFromMetadataFileAsync(item.FullPath, cancellationToken))
            {
                ActivityLog.LogInfo($"Event Processor: Detected local rename for '{fileName}' via project.fdm");
                return;
            }

            var createdProjectIds = await _cloudProjectManager.CreateByFilePath(item.FullPath);

            // A null or empty list ends processing here without any metadata update.
            if (createdProjectIds == null || createdProjectIds.Count == 0)
            {
                ActivityLog.LogDebug("Error processing project creation '" + fileName + "'");
                return;
            }

            // The leaf of the path is the newest project - update its metadata from project.fdm
            var leafProjectId = createdProjectIds.Last();
            await _cloudProjectManager.UpdateProjectFromMetadataFileAsync(item.FullPath, leafProjectId, cancellationToken);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged and swallowed here, so none
            // reaches the loop's NetworkError handling.
            ActivityLog.LogDebug("Error processing project creation '" + fileName + "': " + ex.Message);
        }
    }

    private async Task ProcessDeletedAsync(FileEventItem item, CancellationToken cancellationToken)
    {
        ActivityLog.LogDebug("Processing deletion event for: " + item.FullPath);

        try
        {
            // Try to find file first, then project
            var cloudFile = _cloudFileManager.FindByPath(item.FullPath);
            ApiResponse<bool> response;

            if (cloudFile != null)
            {
                response = await _cloudFileManager.DeleteByIdAsync(cloudFile.Id, cancellationToken);
            }
            else
            {
                var cloudProject = _cloudProjectManager.FindByPath(item.FullPath);

                if (cloudProject == null)
                {
                    // Not in cloud system
                    ActivityLog.LogDebug("No match in cloud for " + item.FullPath);
                    return;
                }

                response = await _cloudProjectManager.DeleteByIdAsync(cloudProject.Id, cancellationToken);
            }

            // A failed delete is only logged; the item is not queued again.
            if (response.IsSuccess)
                ActivityLog.LogDebug("Successfully processed deletion for '" + item.FullPath + "'");
            else
                ActivityLog.LogDebug("Error deleting '" + item.FullPath + "': " + response.ErrorMessage);
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug("Error deleting '" + item.FullPath + "': " + ex.Message);
        }
    }

    private async Task ProcessEventAsync(FileEventItem item, CancellationToken cancellationToken)
    {
        // Event types not listed here are ignored.
        switch (item.EventType)
        {
            case FileSystemEventType.Changed:
                await ProcessFileUploadAsync("change", item, cancellationToken);
                break;

            case FileSystemEventType.Created:
                // Decided when the item is processed: a path created as a folder but gone by then
                // is treated as a file upload.
                if (Directory.Exists(item.FullPath))
                    await ProcessDirectoryCreatedAsync(item, cancellationToken);
                else
                    await ProcessFileUploadAsync("create", item, cancellationToken);
                break;

            case FileSystemEventType.Deleted:
                await ProcessDeletedAsync(item, cancellationToken);
                break;

            case FileSystemEventType.Renamed:
                await ProcessRenamedAsync(item, cancellationToken);
                break;

            case FileSystemEventType.Syncing:
                await PerformSyncEventAsync(item, cancellationToken);
                break;
            case FileSystemEventType.MetadataChanged:
                // Handle metadata file (project.fdm) changes
                await ProcessMetadataFileChangedAsync(item, cancellationToken);
                break;
        }
    }

    private async Task ProcessMetadataFileChangedAsync(FileEventItem item, CancellationToken cancellationToken)
    {
        ActivityLog.LogInfo($"FileEventProcessor: Processing metadata file change for: {item.FullPath}");
        ActivityLog.LogDebug($"Processing metadata file change for: {item.FullPath}");

        try
        {
            // Find the project for this folder
            var directoryPath = Path.GetDirectoryName(item.FullPath);
            if (string.IsNullOrEmpty(directoryPath))
            {
                ActivityLog.LogDebug($"Could not determine directory for metadata file: {item.FullPath}");
                return;
            }

            var project = _cloudProjectManager.FindByPath(directoryPath);
            if (project == null)
            {
                ActivityLog.LogDebug($"No cloud project found for path: {directoryPath}");
                return;
            }

            // Check timestamp: if cloud is newer or same time, skip (local edit is being overwritten)
            if (!_appSettings.DisableMetadataTimestampCheck)
            {
                var fileInfo = new FileInfo(item.FullPath);
                // Equal times also skip, so a file written at the same instant as the project's
                // UpdatedAt is treated as already synced.
                if (fileInfo.LastWriteTimeUtc <= project.UpdatedAt)
                {
                    ActivityLog.LogDebug($"Skipping metadata update, cloud is newer or same: {project.Title}");
                    return;
                }
            }

            // Read and apply metadata from project.fdm
            var result = await _cloudProjectManager.UpdateProjectFromMetadataFileAsync(directoryPath, project.Id, cancellationToken);
            
            if (result)
            {
                ActivityLog.LogInfo($"Sync: Project {project.Title} metadata updated from local project.fdm");
                ActivityLog.LogDebug($"Successfully updated cloud project metadata for: {project.Title}");
            }
            else
            {
                ActivityLog.LogDebug($"Failed to update cloud project metadata for: {project.Title}");
            }
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error processing metadata file change: {ex.Message}");
        }
    }

    private async Task ProcessFileUploadAsync(string eventType, FileEventItem item, CancellationToken cancellationToken)
    {
        var fileName = Path.GetFileName(item.FullPath);
        // Creating FileInfo and the lookup below sit outside the try, so their exceptions go to
        // the loop's handlers instead of this method's.
        var fileInfo = new FileInfo(item.FullPath);

        var cloudFile = _cloudFileManager.FindByPath(item.FullPath);

        // If cloud file is newer or same time, skip (local edit is being overwritten during sync)
        if (cloudFile != null && fileInfo.LastWriteTimeUtc <= cloudFile.UpdatedAt)
            return;

        try
        {
            var uploadResponse = await _cloudFileManager.UploadAsync(cloudFile, item.FullPath, cancellationToken);
            if (uploadResponse.IsSuccess && uploadResponse.Data != null)
                ActivityLog.LogDebug($"Successfully processed {eventType} event for '{fileName}' (Size: {uploadResponse.Data.Size} bytes, Checksum: {uploadResponse.Data.Checksum})");
            else
                ActivityLog.LogDebug($"Error processing {eventType} '{fileName}': {uploadResponse.ErrorMessage}");
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error processing {eventType} '{fileName}': {ex.Message}");
        }
    }

    private async Task ProcessQueueAsync(CancellationToken cancellationToken)
    {
        ActivityLog.LogDebug("FileEventProcessor.ProcessQueueAsync: Queue processor started");
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (_eventQueue.TryDequeue(out var item))
                {
                    // Remove from pending events tracker before processing
                    var eventKey = EventKey(item);
                    lock (_pendingEventsLock)
                    {
                        // Removed before processing, so an identical event that arrives while this
                        // one is handled is accepted and queued again.
                        _pendingEvents.Remove(eventKey);
                    }
                    
                    // Apply rate limiting: wait if needed to maintain max events per second. An
                    // item whose wait is cut short by Stop goes back on the queue for the next Start.
                    try
                    {
                        await ApplyRateLimitAsync(cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // Goes back through EnqueueEvent so its key is tracked again; the rethrow
                        // then ends the loop through the cancellation handler below.
                        EnqueueEvent(item);
                        throw;
                    }

                    // Exceptions that escape here go to the handlers below, which log them and
                    // move on; the item is not retried.
                    await ProcessEventAsync(item, cancellationToken);

                    // After processing, check if the queue is empty and fire the event
                    if (_eventQueue.IsEmpty)
                    {
                        // Checked after each item, so an event enqueued in the meantime keeps
                        // QueueEmpty from firing.
                        QueueEmpty?.Invoke(this, EventArgs.Empty);
                    }
                }
                else
                {
                    // Queue is empty, back off to poll at a lower frequency.
                    await Task.Delay(100, cancellationToken);
                }
            }
            catch (OperationCanceledException ex)
            {
                ActivityLog.LogDebug("Queue processing cancelled: " + ex.Message);
                // Only cancellation ends the loop; every other exception is logged and the loop
                // continues.
                break;
            }
            catch (HttpRequestException ex)
            {
                ActivityLog.LogDebug("Network error processing queue item: " + ex.Message);
                NetworkError?.Invoke(this, ex);
            }
            catch (Exception ex)
            {
                ActivityLog.LogDebug("Error processing queue item: " + ex.Message);

                // Check for network errors specifically
                if (ex.InnerException is HttpRequestException)
                {
                    NetworkError?.Invoke(this, ex);
                }
            }
        }
        ActivityLog.LogDebug("FileEventProcessor.ProcessQueueAsync: Queue processor stopped");
    }

    private async Task ProcessRenamedAsync(FileEventItem item, CancellationToken cancellationToken)
    {
        var newFileName = Path.GetFileName(item.FullPath);
        // A null OldPath leaves oldFileName null, and the checks below then abandon the rename.
        var oldFileName = item.OldPath != null ? Path.GetFileName(item.OldPath) : null;

        ActivityLog.LogDebug($"Processing rename event for: {oldFileName} -> {newFileName}");

        if (string.IsNullOrEmpty(oldFileName))
        {
            ActivityLog.LogDebug($"Giving up processing rename event for new name: {newFileName} b/c the old name not given.");
            return;
        }

        if (string.IsNullOrEmpty(item.OldPath))
        {
            ActivityLog.LogDebug($"Giving up processing rename event for new name: {newFileName} b/c the old path {item.OldPath} not given.");
            return;
        }
        // Find the actual cloud file
        var cloudFile = _cloudFileManager.FindByPath(item.OldPath);

        if (cloudFile == null)
        {
            // File hasn't been uploaded yet - nothing to rename
            ActivityLog.LogDebug($"Giving up processing rename event for new name: {newFileName} b/c it's not in cloud.");
            return;
        }

        // If cloud file is newer, skip rename (user edit during sync)
        if (item.Timestamp < cloudFile.UpdatedAt)
        {
            ActivityLog.LogDebug($"Giving up processing rename event for new name: {oldFileName} -> {newFileName} b/c cloud is newer.");
            return;
        }

        try
        {
            // Only the new leaf name is sent: old "P/a.txt" and new "P/b.txt" sends "b.txt".
            var renameResponse = await _cloudFileManager.RenameAsync(cloudFile.Id, newFileName, cancellationToken);

            if (renameResponse.IsSuccess)
            {
                ActivityLog.LogDebug($"Successfully processed rename for '{oldFileName}' -> '{newFileName}'");
            }
            else
            {
                ActivityLog.LogDebug($"Failed to rename '{oldFileName}' -> '{newFileName}': {renameResponse.ErrorMessage}");
            }
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error renaming '{oldFileName}' -> '{newFileName}': {ex.Message}");
        }
    }
}
