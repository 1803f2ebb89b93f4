/*
 * Walks a local folder tree and compares each file and subfolder with the cloud records kept by
 * the file and project managers. It queues uploads and downloads on the event processor, moves
 * local items to follow cloud renames, and creates cloud projects for folders that have no record.
 * Start runs ScanAsync on a background task. ScanAsync descends through
 * ScanDirectoryRecursiveAsync, which handles a folder's files first and then its subfolders, and
 * each subfolder recurses. Counters, scan timestamps, sync flags and the conflict strategy
 * delegate are inherited and shared by every level of the recursion. Access and IO errors are
 * counted and logged so the walk goes on, while cancellation and any other exception type end the
 * scan in ScanAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;


namespace FenreRel
{
    public class FileSystemScanner : ScannerBase
    {
        /// <summary>
        /// Set once in the constructor after the blank check. Start scans this path, while
        /// ScanAsync can be called directly with a different root.
        /// </summary>
        private readonly string _rootPath;
        protected override string ScannerName => "FileSystemScanner";
        protected override bool IsCloudScanner => false;
        /// <summary>
        /// Read from the settings on each access, so it shows the value ScanAsync saves after each
        /// completed scan rather than the value at construction.
        /// </summary>
        public DateTime? LastSuccessfulLocalScan => _appSettings.LastSuccessfulLocalScan;
        public string RootPath => _rootPath;

        /// <summary>
        /// The base initializer runs before the blank check below, so the shared managers are
        /// handed to the base class before a blank rootPath is rejected.
        /// </summary>
        public FileSystemScanner(string rootPath, FileEventProcessor eventProcessor, 
                                 CloudFileManager cloudFileManager, CloudProjectManager cloudProjectManager, LocalFileManager localFileManager, 
                                 AppSettings appSettings, Func<ConflictResolutionStrategy> conflictResolutionStrategy) 
            : base(cloudFileManager, cloudProjectManager, localFileManager, eventProcessor, appSettings, conflictResolutionStrategy)
        {
            ActivityLog.LogDebug($"Starting initialization with root path: {rootPath}");
            
            if (string.IsNullOrWhiteSpace(rootPath))
                throw new ArgumentException("Root path cannot be null or empty", nameof(rootPath));

            _rootPath = rootPath;
            
            // Initialize scan timestamps from settings
            if (_appSettings.LastSuccessfulLocalScan.HasValue)
            {
                // Both timestamps start at the saved value, so the first ScanAsync, which copies
                // latest into previous, treats the last successful scan as its previous one. With
                // no saved value they keep whatever the base class set.
                _previousScanTimestamp = _appSettings.LastSuccessfulLocalScan.Value;
                _latestScanTimestamp = _appSettings.LastSuccessfulLocalScan.Value;
                ActivityLog.LogDebug($"Restored last scan timestamp: {_latestScanTimestamp:O}");
            }
            
            ActivityLog.LogInfo($"File Scanner: Path: {_rootPath}.");
            ActivityLog.LogDebug($"Successfully initialized for path: {_rootPath}");
        }
        /// <summary>
        /// Builds an event with no cloud record attached. The scanner uses it for uploads of files
        /// that have no record and for every download it queues. Any failure to build or enqueue
        /// the event is counted and swallowed, so one bad file does not end the folder's pass. The
        /// caller's FilesEnqueued count is not changed here.
        /// </summary>
        private void EnqueueFile(string filePath, FileSystemEventType eventType, FileSyncAction action)
        {
            ActivityLog.LogDebug($"Starting enqueue for {filePath} with action {action}");
            try
            {
                var fileEvent = FileEventItem.CreateLocalFileItem(
                    eventType, 
                    filePath, 
                    null,
                    action);
                _eventProcessor.EnqueueEvent(fileEvent);
                ActivityLog.LogDebug($"Successfully enqueued {filePath}");
            }
            catch (Exception ex)
            {
                ErrorsEncountered++;
                ActivityLog.LogDebug($"Error enqueuing file {filePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Attaches the matched CloudFile to the event, which the scanner does for uploads of files
        /// that already have a cloud record. Callers pass the non-null record found by FindByPath.
        /// cloudFile.Id is read before the try block.
        /// </summary>
        private void EnqueueFile(CloudFile cloudFile, string filePath, FileSystemEventType eventType, FileSyncAction action)
        {
            ActivityLog.LogDebug($"Starting enqueue for {filePath} with action {action} (cloud ID: {cloudFile.Id})");
            try
            {
                var fileEvent = FileEventItem.CreateCloudFileItem(
                    eventType, 
                    filePath, 
                    null,
                    action,
                    cloudFile);
                _eventProcessor.EnqueueEvent(fileEvent);
                ActivityLog.LogDebug($"Successfully enqueued {filePath}");
            }
            catch (Exception ex)
            {
                ErrorsEncountered++;
                ActivityLog.LogDebug($"Error enqueuing file {filePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Resolves both paths to full form and checks that the candidate's parent folder is
        /// exactly directoryPath, using an ordinal comparison. With directory /data/proj, the name
        /// report.txt gives /data/proj/report.txt and returns true. The names ../x, sub/a.txt or an
        /// empty name resolve to parents /data, /data/proj/sub and /data, so each returns false. A
        /// root path has no parent and also returns false.
        /// </summary>
        private static bool IsDirectChildPath(string directoryPath, string candidatePath)
        {
            string fullDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directoryPath));
            string? parent = Path.GetDirectoryName(Path.GetFullPath(candidatePath));
            return parent != null
                && string.Equals(Path.TrimEndingDirectorySeparator(parent), fullDirectory, StringComparison.Ordinal);
        }

        /// <summary>
        /// Handles the files of one folder only; subfolders are left to
        /// ProcessSubdirectoriesInDirectoryAsync. Access and IO errors end this folder's pass and
        /// are counted, leaving the rest of the scan running.
        /// </summary>
        private async Task ProcessFilesInDirectoryAsync(
            string directoryPath,
            CancellationToken cancellationToken)
        {
            try
            {
                // Lists only this folder's files, all at once before the loop, and does not
                // descend into subfolders.
                var files = Directory.GetFiles(directoryPath);
                foreach (var filePath in files)
                {
                    // Checked before each file. OperationCanceledException is not caught by this
                    // method, so it leaves the whole scan.
                    cancellationToken.ThrowIfCancellationRequested();
                    FileInfo fileInfo = new FileInfo(filePath);
                    // Counted before the IsFileAllowed check, so files that check rejects still
                    // count as scanned.
                    FilesScanned++;

                    // Skip hidden or system files
                    if (!IsFileAllowed(filePath))
                    {
                        continue;
                    }
                    // DECISION POINT: Does file exist in our database?
                    CloudFile? cloudFile = _cloudFileManager.FindByPath(filePath);
                    // A record at the current path takes priority. Only when there is none is a
                    // record whose old path matches looked up.
                    if (cloudFile == null)
                    {
                        // File doesn't exist in database: Check for a rename
                        var renamedCloudFile = _cloudFileManager.FindByOldPath(filePath);
                        if (renamedCloudFile != null)
                        {
                            // File was renamed in the cloud > Rename locally
                            string newLocalFilePath = Path.Combine(directoryPath, renamedCloudFile.Name);
                            // The cloud name must resolve to a file directly inside this folder.
                            // Otherwise the move is refused and counted as an error, and the file
                            // is neither moved nor queued.
                            if (!IsDirectChildPath(directoryPath, newLocalFilePath))
                            {
                                ErrorsEncountered++;
                                ActivityLog.LogDebug($"Error - Cloud name '{renamedCloudFile.Name}' for {filePath} does not resolve inside {directoryPath}");
                                continue;
                            }
                            ActivityLog.LogInfo($"File Scanner: {newLocalFilePath} was renamed from {filePath}");
                            ActivityLog.LogDebug($"Renamed in cloud: was {filePath}, now {newLocalFilePath}");
                            // File.Move throws IOException if the target already exists. The
                            // method-level catch handles it, which ends this folder's pass for the
                            // files that remain. The moved file is not queued in this pass.
                            File.Move(filePath, newLocalFilePath);
                        }
                        else
                        {
                            // Doesn't exist at all > Queue for cloud upload
                            ActivityLog.LogInfo($"File Scanner: {filePath} queued for uploading (not in cloud).");
                            // No record at either the current or the old path, so the file is
                            // treated as new.
                            EnqueueFile(filePath, FileSystemEventType.Syncing, FileSyncAction.Upload);
                            FilesEnqueued++;
                        }
                    }
                    else
                    {
                        // Check if file needs to be processed from previous scan
                        if (cloudFile.Processed)
                        {
                            // this cloud file has been processed in the previous scan
                            // this can only happen if a sub-folder is on a different path locally, but under the same cloud project.
                            continue;
                        }

                        // File exists in database: Check for changes - timestamps
                        if (fileInfo.LastWriteTimeUtc > cloudFile.UpdatedAt)
                        {
                            // Reached when the local write time is later than UpdatedAt. DateTime
                            // comparison ignores Kind, so this relies on UpdatedAt holding UTC.
                            // Even a one-tick difference lands here or in the download branch,
                            // because only exact equality reaches the size and checksum check.
                            ActivityLog.LogDebug($"File Scanner: {cloudFile.Name} queued for uploading (timestamps {fileInfo.LastWriteTimeUtc} vs {cloudFile.UpdatedAt}).");
                            ActivityLog.LogInfo($"File Scanner: {filePath} queued for uploading (local is newer).");
                            EnqueueFile(cloudFile, filePath, FileSystemEventType.Syncing, FileSyncAction.Upload);
                            FilesEnqueued++;
                            // Marking the record lets a later pass that meets the same cloud file
                            // again skip it instead of queuing it twice.
                            cloudFile.Processed = true;
                        }
                        else if (fileInfo.LastWriteTimeUtc < cloudFile.UpdatedAt)
                        {
                            // When the cloud is newer, only two-way sync queues a download. With
                            // one-way sync the older local file is left alone. This branch does
                            // not mark the record or add to FilesEnqueued.
                            if (_biDirectionalSync)
                            {
                                ActivityLog.LogDebug($"File Scanner: {cloudFile.Name}  queued for downloading (timestamps {fileInfo.LastWriteTimeUtc} vs {cloudFile.UpdatedAt}).");
                                ActivityLog.LogInfo($"File Scanner: {filePath} queued for downloading (cloud is newer).");
                                EnqueueFile(filePath, FileSystemEventType.Syncing, FileSyncAction.Download);
                            }
                        }
                        else
                        {
                            // Timestamps same - check size and checksum in both directions
                            bool isSameCheckSum = true;
                            // A checksum is computed only when the cloud record has one. With no
                            // cloud checksum, isSameCheckSum stays true and size alone decides, so
                            // 1024 local bytes against 1024 cloud bytes count as in sync.
                            string? localChecksum = null;
                            if (!string.IsNullOrEmpty(cloudFile.Checksum)) {
                                localChecksum = await LocalFileManager.CalculateChecksumAsync(filePath, cancellationToken);
                                isSameCheckSum = localChecksum == cloudFile.Checksum;
                            }

                            bool isSameSize = (fileInfo.Length == cloudFile.FileSize);

                            // When size and checksum both match, the file is left untouched and
                            // unmarked. A mismatch calls the strategy delegate once per conflict
                            // and acts on the value it returns at that moment.
                            if (!isSameSize || !isSameCheckSum)
                            {
                                ConflictResolutionStrategy strategy = _conflictResolutionStrategy.Invoke();
                                // KeepLocal uploads with the record attached. This branch neither
                                // marks the record nor adds to FilesEnqueued.
                                if (strategy == ConflictResolutionStrategy.KeepLocal) {
                                    ActivityLog.LogDebug($"File Scanner: {cloudFile.Name} conflict resolved by uploading (size {isSameSize}/checksum {isSameCheckSum})");
                                    ActivityLog.LogInfo($"File Scanner: {cloudFile.Name} conflict, resolved by uploading (size/checksum).");
                                    EnqueueFile(cloudFile, filePath, FileSystemEventType.Syncing, FileSyncAction.Upload);
                                    RaiseConflictResolved(cloudFile.Name, strategy, FileSyncAction.Upload, "Keeping local version (uploading to cloud)");
                                    continue;
                                } else if (strategy == ConflictResolutionStrategy.KeepCloud) {
                                    // Without two-way sync, KeepCloud does nothing: both versions
                                    // stay different and the record stays unmarked.
                                    if (!_biDirectionalSync)
                                        continue;
                                    ActivityLog.LogDebug($"File Scanner: {cloudFile.Name} ({cloudFile.Id}) conflict resolved by downloading (size {isSameSize}/checksum {isSameCheckSum})");
                                    ActivityLog.LogInfo($"File Scanner: {cloudFile.Name} conflict, resolved by downloading (size/checksum).");
                                    EnqueueFile(filePath, FileSystemEventType.Syncing, FileSyncAction.Download);
                                    RaiseConflictResolved(cloudFile.Name, strategy, FileSyncAction.Download, "Keeping cloud version (downloading)");
                                    continue;
                                } else if (strategy == ConflictResolutionStrategy.KeepBoth) {
                                    // KeepBoth also needs two-way sync, because it relies on a
                                    // download to refill the original path.
                                    if (!_biDirectionalSync)
                                        continue;
                                    // Create unique conflict copy name by appending number
                                    int counter = 0;
                                    string newLocalFilePath = "";
                                    
                                    // The suffix goes after the whole name, extension included. If
                                    // notes.txt-1 already exists, counter reaches 2 and the copy
                                    // becomes notes.txt-2.
                                    do {
                                        counter++;
                                        newLocalFilePath = filePath + $"-{counter}";
                                    } while (File.Exists(newLocalFilePath));
                                    // The local file is renamed before the download is queued, so
                                    // the cloud version arrives at the now-free original path and
                                    // does not overwrite local data.
                                    _localFileManager.RenameFile(filePath, newLocalFilePath);
                                    ActivityLog.LogDebug($"File Scanner: {cloudFile.Name} conflict resolved by renaming (size {isSameSize}/checksum {isSameCheckSum})");
                                    ActivityLog.LogInfo($"File Scanner: {cloudFile.Name} conflict, resolved by renaming to {newLocalFilePath} (size/checksum).");
                                    EnqueueFile(filePath, FileSystemEventType.Syncing, FileSyncAction.Download);
                                    RaiseConflictResolved(cloudFile.Name, strategy, FileSyncAction.CreateConflictCopy, "Keeping both (local renamed, downloading cloud)");
                                    continue;
                                } else if (strategy == ConflictResolutionStrategy.KeepNewest) {
                                    // KeepNewest queues nothing. It only raises the event and
                                    // marks the record, despite the size or checksum mismatch.
                                    ActivityLog.LogDebug($"File Scanner: {cloudFile.Name} conflict resolved by skipping (size {isSameSize}/checksum {isSameCheckSum})");
                                    ActivityLog.LogInfo($"File Scanner: {cloudFile.Name} conflict, resolved by skipping.");
                                    RaiseConflictResolved(cloudFile.Name, strategy, FileSyncAction.Update, "Keeping newest version (files in sync)");
                                    cloudFile.Processed = true;
                                    continue;
                                }
                                // Reached only for a strategy that none of the four branches above
                                // handles. The record is marked with nothing queued.
                                cloudFile.Processed = true;
                            }
                        }

                    }
                }

                // Periodic yield for long-running operations
                if (FilesEnqueued % 100 == 0)
                {
                    // Runs once per folder, after all of its files. It yields whenever the running
                    // FilesEnqueued total is a multiple of 100, including 0, so a folder that
                    // queued nothing so far also yields, while a total of 37 does not.
                    await Task.Yield();
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Thrown by GetFiles or by any step of the loop, this ends only this folder's file
                // pass. The caller still goes on to the subfolders.
                ErrorsEncountered++;
                ActivityLog.LogDebug($"Error - Access denied to files in directory: {directoryPath} - {ex.Message}");
            }
            catch (IOException ex)
            {
                // DirectoryNotFoundException and FileNotFoundException derive from IOException, so
                // a folder or file that disappears mid-scan is also handled here.
                ErrorsEncountered++;
                ActivityLog.LogDebug($"Error - IO error reading files in directory: {directoryPath} - {ex.Message}");
            }
        }

        /// <summary>
        /// For each subfolder, makes sure a cloud project exists or follows a rename, then
        /// recurses. The recursion happens after this project step, so a folder moved to its cloud
        /// name is scanned under that new path.
        /// </summary>
        private async Task ProcessSubdirectoriesInDirectoryAsync(
            string directoryPath,
            CancellationToken cancellationToken)
        {
            try
            {
                // Listed once before the loop, so a folder renamed during the loop is not listed
                // again. scanPath carries the new name into the recursion instead.
                var subdirs = Directory.GetDirectories(directoryPath);
                foreach (var dir in subdirs)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Counted before the project lookup, whatever the outcome.
                    DirectoriesScanned++;
                    var scanPath = dir;

                    // DECISION POINT: Does project exist in our database?
                    CloudProject? project = _cloudProjectManager.FindByPath(dir);
                    if (project == null) {
                        // Project doesn't exist in database: Check for a rename
                        var renamedProject = _cloudProjectManager.FindByOldPath(dir);
                        if (renamedProject != null)
                        {
                            // Project was renamed in the cloud > Rename locally
                            string newLocalFilePath = Path.Combine(directoryPath, renamedProject.Title);
                            // Uses the same direct-child rule as files. If the title fails it, the
                            // error is counted and the folder is still scanned under its existing
                            // name.
                            if (IsDirectChildPath(directoryPath, newLocalFilePath))
                            {
                                ActivityLog.LogInfo($"File Scanner: {newLocalFilePath} was renamed from {dir}");
                                ActivityLog.LogDebug($"Renamed in cloud: was {dir}, now {newLocalFilePath}");
                                // Directory.Move throws IOException if the target exists. The
                                // catch below then ends the loop, skipping this folder's recursion
                                // and all remaining sibling folders.
                                Directory.Move(dir, newLocalFilePath);
                                scanPath = newLocalFilePath;
                            }
                            else
                            {
                                ErrorsEncountered++;
                                ActivityLog.LogDebug($"Error - Cloud title '{renamedProject.Title}' for {dir} does not resolve inside {directoryPath}");
                            }
                        }
                        else if (await _cloudProjectManager.TryRenameFromMetadataFileAsync(dir, cancellationToken))
                        {
                            // This is tried only when no cloud rename matched. On success scanPath
                            // stays dir, so the folder is scanned under its current local name.
                            ActivityLog.LogInfo($"File Scanner: Detected local rename for {dir} via project.fdm");
                        }
                        else
                        {
                            // Doesn't exist at all > Create directory on cloud, then store project.fdm via Update
                            ActivityLog.LogInfo($"File Scanner: Creating a cloud project for {dir}");
                            // The last id in the returned list, not the first, is passed with dir
                            // to UpdateProjectFromMetadataFileAsync. A null or empty list skips
                            // that step, and the folder is still scanned.
                            var createdProjectIds = await _cloudProjectManager.CreateByFilePath(dir);
                            if (createdProjectIds != null && createdProjectIds.Count > 0)
                            {
                                var leafProjectId = createdProjectIds[^1];
                                await _cloudProjectManager.UpdateProjectFromMetadataFileAsync(dir, leafProjectId, cancellationToken);
                            }
                        }
                    }
                    // Runs for every subfolder, with or without a record. Access and IO errors
                    // inside the recursion are caught at that level, so they do not end this loop.
                    await ScanDirectoryRecursiveAsync(scanPath, cancellationToken);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // An error here ends the loop, so the remaining subfolders of directoryPath are
                // not scanned in this pass. Exception types not caught along the way, such as
                // HttpRequestException, pass up through every level to ScanAsync.
                ErrorsEncountered++;
                ActivityLog.LogDebug($"Error - Access denied to directory: {directoryPath} - {ex.Message}");
            }
            catch (IOException ex)
            {
                ErrorsEncountered++;
                ActivityLog.LogDebug($"Error - IO error in directory: {directoryPath} - {ex.Message}");
            }
        }

        /// <summary>
        /// Scans the local file system recursively and queues files that need syncing
        /// </summary>
        public async Task ScanAsync(string rootPath, CancellationToken cancellationToken = default)
        {
            ActivityLog.LogDebug($"Starting scan from root path: {rootPath}");
                
            if (string.IsNullOrWhiteSpace(rootPath))
                throw new ArgumentException("Root path cannot be null or empty", nameof(rootPath));
            
            // Both checks throw before the statistics are reset and the timestamps are moved, so a
            // bad root leaves the previous counters and timestamps as they were.
            if (!Directory.Exists(rootPath))
                throw new DirectoryNotFoundException($"Directory not found: {rootPath}");

            ResetStatistics();
            
            // Latest moves only when the walk finishes, so after a failed or cancelled scan both
            // values stay at the last success. For example, with a success at T1, a failed scan
            // and then another scan, previous is T1 both times.
            _previousScanTimestamp = _latestScanTimestamp;
            
            ActivityLog.LogInfo($"File Scanner: Started: {rootPath}.");

            try
            {
                // Perform the scan
                await ScanDirectoryRecursiveAsync(
                    rootPath,
                    cancellationToken);

                // Update successful scan timestamp
                DateTime scanTime = DateTime.UtcNow;
                // Set and saved only on this path. A walk whose folder errors were counted still
                // reaches here and is recorded as successful.
                _latestScanTimestamp = scanTime;
                _appSettings.LastSuccessfulLocalScan = scanTime;
                _appSettings.Save();
                ActivityLog.LogDebug($"Scan completed - Files scanned: {FilesScanned}, Files enqueued: {FilesEnqueued}, Errors: {ErrorsEncountered}");

                // Counted folder errors turn the completion message into a warning, but the scan
                // is still treated as finished.
                if (ErrorsEncountered > 0)
                {
                    ActivityLog.LogWarning($"File Scanner: Completed: {FilesScanned} files scanned, {FilesEnqueued} enqueued, {ErrorsEncountered} errors.");
                }
                else
                {
                    ActivityLog.LogSuccess($"File Scanner: Completed: {FilesScanned} files scanned, {FilesEnqueued} enqueued.");
                }
                
                ActivityLog.LogDebug($"Successfully completed scan - {FilesScanned} files scanned, {FilesEnqueued} enqueued");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not counted as an error and saves no timestamp. It is rethrown
                // so the caller sees the scan as cancelled.
                ActivityLog.LogWarning($"File Scanner: Cancelled: {FilesScanned} files scanned, {FilesEnqueued} enqueued before cancellation.");
                ActivityLog.LogDebug($"Cancelled - Files scanned: {FilesScanned}, Files enqueued: {FilesEnqueued}, Errors: {ErrorsEncountered}");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception that escaped the walk is counted before it is rethrown, so
                // the logged totals include it.
                ErrorsEncountered++;
                ActivityLog.LogDebug($"Error - {e.Message}");
                ActivityLog.LogError("File Scanner: Scan failed: "+ e.Message +".");

                // As in the cloud scan, a network failure is raised so sync pauses.
                if (e is System.Net.Http.HttpRequestException || e.InnerException is System.Net.Http.HttpRequestException)
                {
                    // Only the exception itself and its direct inner exception are checked, one
                    // level deep.
                    RaiseNetworkError(e);
                }
                // Rethrown, so when the scan runs through Start, _scanTask ends faulted.
                throw;
            }
        }

        private async Task ScanDirectoryRecursiveAsync(
            string directoryPath,
            CancellationToken cancellationToken)
        {
            // Checked on entry to each folder, before any of its files or subfolders.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Files are handled first, then subfolders. An error caught during the file pass
                // does not stop the subfolder pass.
                await ProcessFilesInDirectoryAsync(directoryPath, cancellationToken);
                await ProcessSubdirectoriesInDirectoryAsync(directoryPath, cancellationToken);
                
            }
            catch (UnauthorizedAccessException ex)
            {
                // These handlers keep an error in one folder from reaching the caller's loop over
                // its siblings.
                ErrorsEncountered++;
                ActivityLog.LogDebug($"Error - Access denied to directory: {directoryPath} - {ex.Message}");
            }
            catch (DirectoryNotFoundException ex)
            {
                ErrorsEncountered++;
                ActivityLog.LogDebug($"Error - Directory not found: {directoryPath} - {ex.Message}");
            }
            catch (IOException ex)
            {
                ErrorsEncountered++;
                ActivityLog.LogDebug($"Error - IO error accessing directory: {directoryPath} - {ex.Message}");
            }
        }

        /// <summary>
        /// Starts the file system scanner
        /// </summary>
        /// <param name="deleteCloudCopy">Whether to delete cloud copy when local files are deleted</param>
        /// <param name="biDirectionalSync">Whether to enable bidirectional sync (create physical project folders, download from cloud)</param>
        public void Start(bool deleteCloudCopy = false, bool biDirectionalSync = false)
        {
            // Both checks throw before any state is changed.
            if (IsRunning)
            {
                throw new InvalidOperationException("Scanner is already running");
            }

            if (!Directory.Exists(_rootPath))
            {
                throw new DirectoryNotFoundException($"Directory not found: {_rootPath}");
            }

            ActivityLog.LogDebug($"Starting scanner for: {_rootPath}");
            
            // Both flags are set before the task starts and are read by ScanAsync throughout the
            // recursion.
            _deleteCloudCopy = deleteCloudCopy;
            _biDirectionalSync = biDirectionalSync;
            // A new source is made on each start, and its token is passed to ScanAsync. Start
            // returns once the task is queued. Exceptions from ScanAsync, including a rethrown
            // cancellation, are held in _scanTask rather than thrown from Start.
            _cancellationTokenSource = new CancellationTokenSource();
            
            // Start the scan in a background task
            _scanTask = Task.Run(() => ScanAsync(_rootPath, _cancellationTokenSource.Token));
        }
    }
}
