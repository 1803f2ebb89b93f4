/*
 * Turns raw FileSystemWatcher notifications for one folder tree into queued FileEventProcessor
 * items and background CloudProjectManager calls. File creates and changes pass an extension
 * filter and a per-path debounce before they are queued. A file delete is held for a short window,
 * so a delete followed by re-creation of the same path becomes a change instead. Directory
 * creations and renames call the cloud manager on background tasks, and a directory rename records
 * the old path so that a delete reported for it is dropped. Nothing is raised until Start is
 * called, and Stop cancels any debounces still waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FenreRel
{
    /// <summary>
    /// Watcher handlers and thread-pool tasks run concurrently, so each shared set has its own lock
    /// object and the debounce map is a concurrent dictionary.
    /// </summary>
    public class FileWatcher
    {
        private readonly FileSystemWatcher _watcher;
        private readonly FileEventProcessor _eventProcessor;
        private readonly CloudProjectManager _cloudProjectManager;
        private readonly string _documentPath;
        private readonly AppSettings _appSettings;

        /// <summary>
        /// The delayed delete tasks read this field when their wait ends, not when the event
        /// arrived, so changing DeleteCloudCopy also affects deletes that are already waiting.
        /// </summary>
        private bool _deleteCloudCopy;
        public bool DeleteCloudCopy
        {
            get => _deleteCloudCopy;
            set => _deleteCloudCopy = value;
        }

        /// <summary>
        /// Stored by Start and passed back to Start by Restart; none of the event handlers here
        /// read it.
        /// </summary>
        private bool _biDirectionalSync;
        public bool BiDirectionalSync
        {
            get => _biDirectionalSync;
            set => _biDirectionalSync = value;
        }

        // Pending deletes for safe-write detection
        private readonly HashSet<string> _pendingDeletes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _pendingDeletes, which OnDeleted fills, OnChanged and OnCreated check, and each
        /// delayed delete task clears for its own path.
        /// </summary>
        private readonly object _pendingDeletesLock = new();
        /// <summary>
        /// This 500 ms window is used both to detect a safe write (a file deleted and recreated)
        /// and as the wait before a known directory's delete is acted on.
        /// </summary>
        private readonly int _safeWriteDelayMs = 500;

        // Tracking directory renames to suppress spurious deletes
        private readonly HashSet<string> _pendingDirectoryRenames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _pendingDirectoryRenames, which holds old directory paths from OnRenamed;
        /// OnDeleted removes a matching entry, either at once or after its delay, so each marker
        /// suppresses only one delete.
        /// </summary>
        private readonly object _pendingDirectoryRenamesLock = new();

        /// <summary>
        /// Raised by OnError with the exception taken from the underlying watcher.
        /// </summary>
        public event EventHandler<FileWatcherErrorEventArgs>? Error;

        // Debounce
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _debounceTimers = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each new event for a path restarts that path's wait, so three writes 200 ms apart
        /// produce one enqueue about 1000 ms after the last write.
        /// </summary>
        private readonly int _debounceDelayMs = 1000;

        private int _totalLocalFiles = 0;
        /// <summary>
        /// Raised by the setter only when the value changes, but raised every time by OnCreated and
        /// by the delete task after their Interlocked updates.
        /// </summary>
        public event EventHandler? TotalLocalFilesChanged;
        public int TotalLocalFiles
        {
            get => _totalLocalFiles;
            // Raises TotalLocalFilesChanged only when the value actually changes; the watcher and
            // task threads count through Interlocked instead, so no update is lost.
            set
            {
                if (_totalLocalFiles != value)
                {
                    _totalLocalFiles = value;

                    TotalLocalFilesChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets only the file name, not its full path, and must return true to let a local delete
        /// reach the cloud; it is called on a thread-pool task.
        /// </summary>
        public delegate bool DeleteConfirmationHandler(string fileName, AppSettings appSettings);
        /// <summary>
        /// When no handler is set, deletes propagate as if confirmed.
        /// </summary>
        public DeleteConfirmationHandler? OnDeleteConfirmation { get; set; }

        // Callbacks for FileMonitoringService cache updates
        public Func<string, bool>? IsKnownDirectory { get; set; }
        /// <summary>
        /// These hooks keep an external cache in step with the disk; IsKnownDirectory is needed
        /// because once a path is deleted, Directory.Exists can no longer tell whether it was a
        /// folder.
        /// </summary>
        public Action<string>? RemoveDirectoryFromCache { get; set; }
        public Action<string>? AddDirectoryToCache { get; set; }
        public Action<string>? AddFileToCache { get; set; }
        public Action<string>? RemoveFileFromCache { get; set; }

        /// <summary>
        /// A failure to create a missing folder is only logged; if the folder still does not exist,
        /// the FileSystemWatcher constructor below throws ArgumentException.
        /// </summary>
        public FileWatcher(string documentPath, FileEventProcessor eventProcessor, CloudProjectManager cloudProjectManager, AppSettings appSettings)
        {
            ActivityLog.LogDebug($"Starting initialization for path: {documentPath}");

            if (string.IsNullOrWhiteSpace(documentPath))
                throw new ArgumentException("Document path cannot be null or empty", nameof(documentPath));

            _eventProcessor = eventProcessor ?? throw new ArgumentNullException(nameof(eventProcessor));
            _cloudProjectManager = cloudProjectManager ?? throw new ArgumentNullException(nameof(cloudProjectManager));
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            _documentPath = documentPath;

            if (!Directory.Exists(_documentPath))
            {
                ActivityLog.LogDebug($"Directory {_documentPath} does not exist");
                try
                {
                    Directory.CreateDirectory(_documentPath);
                    ActivityLog.LogDebug($"Successfully created directory: {_documentPath}");
                }
                catch (IOException ex)
                {
                    ActivityLog.LogDebug($"Error - IO error: {ex.Message}");
                }
                catch (UnauthorizedAccessException ex)
                {
                    ActivityLog.LogDebug($"Error - Access denied: {ex.Message}");
                }
                catch (ArgumentException ex)
                {
                    ActivityLog.LogDebug($"Error - Invalid path: {ex.Message}");
                }
                catch (Exception ex)
                {
                    ActivityLog.LogDebug($"Error - Unexpected error: {ex.Message}");
                }

            }

            // FileName and DirectoryName report creates, deletes and renames of both files and
            // folders, while Size and LastWrite produce Changed events; extension filtering is
            // left to the handlers, and IncludeSubdirectories also reports nested folders.
            _watcher = new FileSystemWatcher(_documentPath)
            {
                Filter = "*.*",
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName
                             | NotifyFilters.DirectoryName
                             | NotifyFilters.Size
                             | NotifyFilters.LastWrite
            };

            // The handlers are attached now, but EnableRaisingEvents stays false until Start sets
            // it.
            _watcher.Changed += OnChanged;
            _watcher.Created += OnCreated;
            _watcher.Deleted += OnDeleted;
            _watcher.Renamed += OnRenamed;
            _watcher.Error += OnError;

            ActivityLog.LogInfo($"Watcher: watching path: {_documentPath}.");
            ActivityLog.LogDebug($"Successfully initialized for path: {_documentPath}");
        }

        public string DocumentPath => _documentPath;

        /// <summary>
        /// Stop runs first so that pending debounces are cancelled before the watcher is disposed;
        /// delayed delete and directory tasks already started are not tracked and can still finish.
        /// </summary>
        public void Dispose()
        {
            ActivityLog.LogDebug($"Starting disposal for path: {_documentPath}");
            Stop();
            _watcher?.Dispose();
            ActivityLog.LogDebug($"Successfully disposed for path: {_documentPath}");
        }

        public bool IsRunning => _watcher?.EnableRaisingEvents ?? false;

        /// <summary>
        /// Reuses the flags from the last Start or from the property setters.
        /// </summary>
        public void Restart()
        {
            ActivityLog.LogDebug($"Starting restart for path: {_documentPath}");
            ActivityLog.LogInfo($"Watcher: Restarting watcher for: {_documentPath}");
            Stop();
            Start(_deleteCloudCopy, _biDirectionalSync);
            ActivityLog.LogDebug($"Successfully restarted for path: {_documentPath}");
        }

        /// <summary>
        /// Both parameters default to false, so calling Start() with no arguments resets any flags
        /// set earlier through DeleteCloudCopy or BiDirectionalSync.
        /// </summary>
        public void Start(bool deleteCloudCopy = false, bool biDirectionalSync = false)
        {
            ActivityLog.LogDebug($"Starting monitoring for path: {_documentPath} (deleteCloudCopy: {deleteCloudCopy}, biDirectionalSync: {biDirectionalSync})");
            _deleteCloudCopy = deleteCloudCopy;
            _biDirectionalSync = biDirectionalSync;
            _watcher.EnableRaisingEvents = true;
            ActivityLog.LogDebug($"Successfully started monitoring for path: {_documentPath}");
        }

        /// <summary>
        /// Events are switched off before the debounces are cancelled; a cancelled debounce
        /// enqueues nothing, so changes made within the last second before Stop are not queued.
        /// </summary>
        public void Stop()
        {
            ActivityLog.LogDebug($"Starting stop for path: {_documentPath}");
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                ActivityLog.LogDebug($"Successfully stopped for path: {_documentPath}");
            }
            else
            {
                ActivityLog.LogDebug($"Watcher already null for path: {_documentPath}");
            }

            // Cancelling wakes each pending Task.Delay with OperationCanceledException, which the
            // debounce task catches quietly.
            foreach (var kvp in _debounceTimers)
            {
                kvp.Value.Cancel();
                kvp.Value.Dispose();
            }
            _debounceTimers.Clear();
        }

        /// <summary>
        /// Changed also fires for directories whose contents change, so those are dropped first; a
        /// file that is already gone, or whose path is inside the safe-write window, is skipped
        /// because the delayed delete task will report it.
        /// </summary>
        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            if (Directory.Exists(e.FullPath)) return;

            var fileName = Path.GetFileName(e.FullPath);
            // project.fdm is checked before the extension filter and bypasses the debounce, so
            // every write to it enqueues its own MetadataChanged event.
            if (fileName.Equals("project.fdm", StringComparison.OrdinalIgnoreCase))
            {
                ActivityLog.LogInfo($"FileWatcher: Detected project.fdm change: {e.FullPath}");
                if (!File.Exists(e.FullPath))
                {
                    ActivityLog.LogDebug($"Skipping metadata change event, file no longer exists: {e.FullPath}");
                    return;
                }
                _eventProcessor.EnqueueEvent(FileEventItem.CreateLocalFileItem(FileSystemEventType.MetadataChanged, e.FullPath));
                ActivityLog.LogDebug($"Successfully enqueued metadata change event for: {e.FullPath}");
                return;
            }

            string extension = Path.GetExtension(e.FullPath);
            if (!AllowedFileTypes.IsExtensionAllowed(extension)) return;

            if (!File.Exists(e.FullPath))
            {
                ActivityLog.LogDebug($"Skipping change event, file no longer exists: {e.FullPath}");
                return;
            }

            lock (_pendingDeletesLock)
            {
                if (_pendingDeletes.Contains(e.FullPath))
                {
                    ActivityLog.LogDebug($"Skipping change event for pending safe-write: {e.FullPath}");
                    return;
                }
            }

            DebounceEnqueue(FileSystemEventType.Changed, e.FullPath);
        }

        /// <summary>
        /// For an allowed file deleted and recreated within 500 ms, the create is skipped here
        /// without incrementing the count, and the delete task, seeing the file again, enqueues
        /// Changed without decrementing it, so the count is unchanged.
        /// </summary>
        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            if (Directory.Exists(e.FullPath))
            {
                ActivityLog.LogDebug($"Created event for directory {e.FullPath}");
                AddDirectoryToCache?.Invoke(e.FullPath);
                // Returns at once; the cloud work runs on a background task.
                ProcessDirectoryCreated(e.FullPath);
                ActivityLog.LogDebug($"Processed directory creation for: {e.FullPath}");
                ActivityLog.LogInfo($"Watcher: Directory created: {e.FullPath}.");
                return;
            }

            string extension = Path.GetExtension(e.FullPath);
            if (!AllowedFileTypes.IsExtensionAllowed(extension)) return;

            lock (_pendingDeletesLock)
            {
                if (_pendingDeletes.Contains(e.FullPath))
                {
                    ActivityLog.LogDebug($"Skipping create event for pending safe-write: {e.FullPath}");
                    return;
                }
            }

            // Interlocked bypasses the property setter, so the change event is raised by hand on
            // the next line.
            Interlocked.Increment(ref _totalLocalFiles);
            TotalLocalFilesChanged?.Invoke(this, EventArgs.Empty);
            AddFileToCache?.Invoke(e.FullPath);
            DebounceEnqueue(FileSystemEventType.Created, e.FullPath);
        }

        /// <summary>
        /// A rename marker is consumed first; a known directory is then handled on its own path,
        /// with no confirmation and no change to the file count, and a file delete is held for the
        /// safe-write window.
        /// </summary>
        private void OnDeleted(object sender, FileSystemEventArgs e)
        {
            lock (_pendingDirectoryRenamesLock)
            {
                if (_pendingDirectoryRenames.Remove(e.FullPath))
                {
                    ActivityLog.LogDebug($"Skipping delete event for renamed directory: {e.FullPath}");
                    return;
                }
            }

            // If IsKnownDirectory is not set, every deleted path is treated as a file, and a
            // folder then goes through the extension filter.
            bool isDir = IsKnownDirectory?.Invoke(e.FullPath) ?? false;

            if (isDir)
            {
                string dirPath = e.FullPath;

                // Delay before decision
                _ = Task.Run(async () =>
                {
                    // The wait lets a rename marker that arrives after the delete still cancel it.
                    await Task.Delay(_safeWriteDelayMs);

                    lock (_pendingDirectoryRenamesLock)
                    {
                        if (_pendingDirectoryRenames.Remove(dirPath))
                        {
                            ActivityLog.LogDebug($"Skipping delete event for renamed directory (after delay): {dirPath}");
                            return;
                        }
                    }

                    if (!_deleteCloudCopy)
                    {
                        ActivityLog.LogDebug($"Skipping delete propagation (Policy): {dirPath}");
                        ActivityLog.LogInfo($"Watcher: Skip cloud delete (Policy): {dirPath}.");
                    }
                    else
                    {
                        ActivityLog.LogDebug($"Directory deleted: {dirPath}");
                        _eventProcessor.EnqueueEvent(FileEventItem.CreateLocalFileItem(FileSystemEventType.Deleted, dirPath));
                        ActivityLog.LogDebug($"Enqueued directory deletion event for: {dirPath}");
                    }
                });

                return;
            }

            string extension = Path.GetExtension(e.FullPath);
            if (!AllowedFileTypes.IsExtensionAllowed(extension)) return;

            string fullPath = e.FullPath;

            // The path is added before the task starts, so create and change events that arrive
            // right after the delete are already suppressed.
            lock (_pendingDeletesLock)
            {
                _pendingDeletes.Add(fullPath);
            }

            // Start async wait
            _ = Task.Run(async () =>
            {
                await Task.Delay(_safeWriteDelayMs);

                // The entry is removed before the existence check, so the Changed event queued
                // below and later events for this path are no longer skipped.
                lock (_pendingDeletesLock)
                {
                    _pendingDeletes.Remove(fullPath);
                }

                // Check if file reappeared (safe write)
                if (File.Exists(fullPath))
                {
                    // The reappeared file is sent through the debounce as Changed, so it merges
                    // with any Changed event the watcher raises for the same write.
                    ActivityLog.LogDebug($"File reappeared after delete (safe write detected): {fullPath}");
                    ActivityLog.LogInfo($"Watcher: Safe write detected, skipping delete: {Path.GetFileName(fullPath)}.");
                    DebounceEnqueue(FileSystemEventType.Changed, fullPath);
                    return;
                }

                // File actually deleted
                Interlocked.Decrement(ref _totalLocalFiles);
                // The count drops once the delete is confirmed on disk, whatever the cloud policy
                // is, so it follows local files even when the cloud copy is kept.
                TotalLocalFilesChanged?.Invoke(this, EventArgs.Empty);
                ActivityLog.LogDebug($"File deleted, TotalLocalFiles: {TotalLocalFiles}");

                // Check policy
                if (!_deleteCloudCopy)
                {
                    ActivityLog.LogDebug($"Skipping delete propagation (Policy): {fullPath}");
                    ActivityLog.LogInfo($"Watcher: Skip cloud delete (Policy): {fullPath}.");
                    return;
                }

                // Ask user

                ActivityLog.LogDebug($"Checking delete confirmation for: {fullPath}");
                // The handler may block, for example while it waits for a user answer; only this
                // thread-pool task waits.
                bool confirmed = true;
                if (OnDeleteConfirmation != null)
                {
                    confirmed = OnDeleteConfirmation(Path.GetFileName(fullPath), _appSettings);
                }

                if (!confirmed)
                {
                    ActivityLog.LogDebug($"Delete propagation cancelled by user: {fullPath}");
                    ActivityLog.LogInfo($"Watcher: Delete propagation cancelled by user: {Path.GetFileName(fullPath)}.");
                    return;
                }

                ActivityLog.LogDebug($"Delete propagation confirmed: {fullPath}");
                ActivityLog.LogInfo($"Watcher: Delete propagation confirmed: {Path.GetFileName(fullPath)}.");
                // Confirmed deletes are queued directly, without the debounce.
                _eventProcessor.EnqueueEvent(FileEventItem.CreateLocalFileItem(FileSystemEventType.Deleted, fullPath));
            });
        }

        /// <summary>
        /// Opening for read with FileShare.ReadWrite succeeds even while another process holds the
        /// file open for writing, as long as it allows sharing. With the defaults, the method gives
        /// up after 10 tries about 500 ms apart, roughly 5 s, and returns false.
        /// FileNotFoundException derives from IOException, so a missing file is retried as well;
        /// other exceptions propagate to the caller.
        /// </summary>
        private static async Task<bool> WaitForFileAccessAsync(string filePath, int maxRetries = 10, int retryDelayMs = 500)
        {
            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    ActivityLog.LogDebug($"File is accessible after {i + 1} attempt(s): {filePath}");
                    return true;
                }
                catch (IOException)
                {
                    ActivityLog.LogDebug($"File still locked (attempt {i + 1}/{maxRetries}): {filePath}");
                    await Task.Delay(retryDelayMs);
                }
            }
            return false;
        }

        /// <summary>
        /// The newest event type wins: a Created followed within a second by a Changed for the same
        /// path enqueues only Changed.
        /// </summary>
        private void DebounceEnqueue(FileSystemEventType eventType, string fullPath)
        {
            // Cancel existing
            if (_debounceTimers.TryRemove(fullPath, out var existingCts))
            {
                existingCts.Cancel();
                existingCts.Dispose();
            }

            var cts = new CancellationTokenSource();
            _debounceTimers[fullPath] = cts;

            _ = Task.Run(async () =>
            {
                try
                {
                    // Throws OperationCanceledException as soon as a newer event or Stop cancels
                    // this source.
                    await Task.Delay(_debounceDelayMs, cts.Token);
                    // Removes the entry only while it is still this source, so a newer one that
                    // replaced it after the delay ended stays and can still be cancelled.
                    _debounceTimers.TryRemove(new KeyValuePair<string, CancellationTokenSource>(fullPath, cts));
                    _eventProcessor.EnqueueEvent(FileEventItem.CreateLocalFileItem(eventType, fullPath));
                    ActivityLog.LogDebug($"Debounce completed, enqueued {eventType} for: {fullPath}");
                }
                catch (OperationCanceledException)
                {
                    // cancelled, another event arrived
                }
            });
        }

        /// <summary>
        /// Watcher failures such as an InternalBufferOverflowException arrive here and are passed
        /// on to subscribers of Error.
        /// </summary>
        private void OnError(object sender, ErrorEventArgs e)
        {
            var ex = e.GetException();
            ActivityLog.LogDebug($"Error - {ex.Message}");
            ActivityLog.LogError($"Watcher: Error: {ex.Message}.");
            Error?.Invoke(this, new FileWatcherErrorEventArgs(ex));
        }

        /// <summary>
        /// Renames are neither debounced nor checked against the safe-write set, and they leave the
        /// file count unchanged. Only the new name's extension is checked: a rename from a
        /// filtered-out name to an allowed one still enqueues Renamed with the old path, and a
        /// rename to a filtered-out name enqueues nothing.
        /// </summary>
        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            if (Directory.Exists(e.FullPath))
            {
                ActivityLog.LogDebug($"Directory renamed from {e.OldFullPath} to {e.FullPath}");
                lock (_pendingDirectoryRenamesLock)
                {
                    // OnDeleted consumes this marker if a delete is reported for the old directory
                    // path.
                    _pendingDirectoryRenames.Add(e.OldFullPath);
                }
                RemoveDirectoryFromCache?.Invoke(e.OldFullPath);
                AddDirectoryToCache?.Invoke(e.FullPath);
                ProcessDirectoryRenamed(e.OldFullPath, e.FullPath);
                ActivityLog.LogDebug($"Processed directory rename for: {e.FullPath}");
                ActivityLog.LogInfo($"Watcher: Directory renamed to: {e.FullPath}.");
                return;
            }

            string extension = Path.GetExtension(e.FullPath);
            if (AllowedFileTypes.IsExtensionAllowed(extension))
            {
                ActivityLog.LogDebug($"File renamed from {e.OldFullPath} to {e.FullPath}");
                RemoveFileFromCache?.Invoke(e.OldFullPath);
                AddFileToCache?.Invoke(e.FullPath);
                _eventProcessor.EnqueueEvent(FileEventItem.CreateLocalFileItem(FileSystemEventType.Renamed, e.FullPath, e.OldFullPath));
            }
        }

        /// <summary>
        /// Processes directory creation events triggered by the File Watcher.
        /// Creates a corresponding cloud project for the specified directory path.
        /// </summary>
        /// <param name="directoryPath">The full path of the directory created.</param>
        private void ProcessDirectoryCreated(string directoryPath)
        {
            // The steps run in order: an existing project for the path stops the work, then a
            // rename detected through the folder's metadata file, then a new project is created.
            // Exceptions are logged only and never raise the Error event.
            _ = Task.Run(async () =>
            {
                try
                {
                    var existingProject = _cloudProjectManager.FindByPath(directoryPath);
                    if (existingProject != null)
                    {
                        ActivityLog.LogDebug($"Directory already exists in cloud: {directoryPath}");
                        return;
                    }

                    // Check for .fdm metadata
                    if (await _cloudProjectManager.TryRenameFromMetadataFileAsync(directoryPath))
                    {
                        ActivityLog.LogInfo($"Watcher: Detected local rename for {Path.GetFileName(directoryPath)} via project.fdm");
                        return;
                    }

                    // When CreateByFilePath returns several ids, the last one is taken as this
                    // directory's project; for example, with two ids returned, only the second one
                    // gets the metadata update below.
                    var createdProjectIds = await _cloudProjectManager.CreateByFilePath(directoryPath);
                    if (createdProjectIds == null || createdProjectIds.Count == 0)
                    {
                        ActivityLog.LogDebug($"Error processing project creation for: {directoryPath}");
                        return;
                    }

                    ActivityLog.LogInfo($"Watcher: Created cloud project for directory: {Path.GetFileName(directoryPath)}");

                    // At this point we know CreateByFilePath returned non-null and non-empty
                    var leafProjectId = createdProjectIds[^1];

                    await _cloudProjectManager.UpdateProjectFromMetadataFileAsync(directoryPath, leafProjectId);
                }
                catch (Exception ex)
                {
                    ActivityLog.LogError($"Watcher: Error creating cloud project for directory: {ex.Message}");
                    ActivityLog.LogDebug($"Error in ProcessDirectoryCreated for {directoryPath}: {ex.Message}");
                }
            });
        }


        /// <summary>
        /// Processes directory rename events triggered by the File Watcher.
        /// Renames the corresponding cloud project to match the new directory path.
        /// </summary>
        /// <param name="oldPath">The previous full path of the directory.</param>
        /// <param name="newPath">The new full path of the directory.</param>
        private void ProcessDirectoryRenamed(string oldPath, string newPath)
        {
            // The project is looked up by its old path and only the new leaf name is sent, so a
            // folder moved to another parent reaches the cloud as a rename only.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Find cloud project by old path
                    var project = _cloudProjectManager.FindByPath(oldPath);
                    if (project == null)
                    {
                        ActivityLog.LogDebug($"No cloud project found for old path: {oldPath}");
                        return;
                    }

                    string newName = Path.GetFileName(newPath);
                    // Path.GetFileName returns an empty string when the path ends with a directory
                    // separator.
                    if (string.IsNullOrEmpty(newName))
                    {
                        ActivityLog.LogDebug($"Invalid new directory name for: {newPath}");
                        return;
                    }

                    var response = await _cloudProjectManager.RenameAsync(project.Id, newName);
                    if (response.IsSuccess)
                    {
                        ActivityLog.LogInfo($"Watcher: Renamed cloud project from {Path.GetFileName(oldPath)} to {newName}");
                    }
                    else
                    {
                        ActivityLog.LogDebug($"Failed to rename cloud project: {response.ErrorMessage}");
                    }
                }
                catch (Exception ex)
                {
                    ActivityLog.LogError($"Watcher: Error renaming cloud project: {ex.Message}");
                    ActivityLog.LogDebug($"Error in ProcessDirectoryRenamed for {oldPath} -> {newPath}: {ex.Message}");
                }
            });
        }


    }
}
