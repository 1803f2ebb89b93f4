/*
 * Compares cloud listings of projects (folders) and files against a local folder tree, and turns
 * the differences into queued file actions or direct folder changes. ScanAsync drives one pass.
 * ListAsync refreshes the project and file managers, then projects are handled before files. For
 * each manager with no previous listing, every listed item is checked against disk
 * (ProcessProjectsAsync, ProcessFilesAsync); otherwise only the differences from the previous
 * listing are handled (the Changes methods). File actions go through EnqueueFile to the event
 * processor, while project folders are created, moved, deleted and given metadata directly. The
 * bidirectional flag set by Start gates most cloud-to-local work, and each successful pass stores
 * its UTC time in settings for the next startup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FenreRel;

/// <summary>
/// Cloud side of the sync. It holds the local root that every cloud path is appended to, and takes
/// its counters, event processor, settings, bidirectional switch and conflict strategy callback
/// from ScannerBase.
/// </summary>
public class CloudScanner : ScannerBase
{
    /// <summary>
    /// Root of the local mirror. Cloud paths begin with a separator, so they are joined to this
    /// root by plain string concatenation rather than Path.Combine.
    /// </summary>
    private readonly string _localBasePath;
    /// <summary>
    /// Set by Start and handed to ScanAsync on the background task; callers of ScanAsync directly
    /// pass their own value instead.
    /// </summary>
    private bool _forceRefresh = false;
    /// <summary>
    /// Listing attempts allowed per project in ListAsync. With a 60-second wait after each of the
    /// first two failures, a project that keeps failing delays the pass by about two minutes before
    /// it is counted as an error.
    /// </summary>
    private const int ProjectListMaxAttempts = 3;

    public CloudScanner(CloudFileManager cloudFileManager, CloudProjectManager cloudProjectManager,
        LocalFileManager localFileManager,FileEventProcessor eventProcessor,
        string localBasePath, AppSettings appSettings, Func<ConflictResolutionStrategy> conflictResolutionStrategy)
        : base(cloudFileManager, cloudProjectManager, localFileManager, eventProcessor, appSettings, conflictResolutionStrategy)
    {
        // The constructor validates the root before storing it, then seeds both scan timestamps
        // from the last successful sync so a restart does not begin from the default time.
        ActivityLog.LogDebug($"Starting initialization with localBasePath='{localBasePath}'");
        // Whitespace-only paths are rejected as well as null and empty ones. The check runs after
        // the base constructor has already finished.
        if (string.IsNullOrWhiteSpace(localBasePath))
            throw new ArgumentException("Local base path cannot be null or empty", nameof(localBasePath));

        _localBasePath = localBasePath;

        // Restore last scan timestamp from settings to avoid re-scanning old data
        if (_appSettings.LastSuccessfulCloudSync.HasValue)
        {
            // Both timestamps take the same stored value, so the first ScanAsync after startup
            // copies it into _previousScanTimestamp again before listing.
            _previousScanTimestamp = _appSettings.LastSuccessfulCloudSync.Value;
            _latestScanTimestamp = _appSettings.LastSuccessfulCloudSync.Value;
            ActivityLog.LogDebug($"Restored last scan timestamp: {_latestScanTimestamp:O}");
        }
        ActivityLog.LogInfo("Cloud Scanner: local Path: "+ _localBasePath +".");
        ActivityLog.LogDebug($"Successfully initialized with localBasePath='{_localBasePath}'");
    }

    protected override string ScannerName => "CloudScanner";
    protected override bool IsCloudScanner => true;

    /// <summary>
    /// Projects visited in the current pass, including deleted ones, which are counted before they
    /// are skipped. ScanAsync sets it back to zero itself at the start of each pass.
    /// </summary>
    public int ProjectScanned { get; private set; }
    /// <summary>
    /// Read straight from settings, so it shows the time saved at the end of the last successful
    /// ScanAsync.
    /// </summary>
    public DateTime? LastSuccessfulCloudSync => _appSettings.LastSuccessfulCloudSync;
    public string LocalBasePath => _localBasePath;
    #region Scanning Operations

    /// <summary>
    /// Processes the file listings: iterates over files fetched from cloud storages,
    /// checking each one with the local client file system.
    /// </summary>
    public async Task ProcessFilesAsync(CancellationToken cancellationToken = default)
    {
        // Full file pass, used when the file manager has no previous listing. Each file is placed
        // locally by its cloud path, then checked in this order: local existence, cloud deletion,
        // which side has the newer timestamp, and finally size and checksum when the timestamps
        // are equal.
        List<CloudFile> cloudFiles = _cloudFileManager.GetAll();
        foreach (CloudFile cloudFile in cloudFiles)
        {
            // Null entries are skipped before the counter and cancellation check, so they are not
            // counted as scanned.
            if (cloudFile == null) continue;
            // Cancellation is checked once per file, so a pass stops between files rather than in
            // the middle of one.
            cancellationToken.ThrowIfCancellationRequested();
            FilesScanned++;

            // Files rejected by the base class name filter are counted as scanned but otherwise
            // ignored and not marked processed.
            if (!IsFileAllowed(cloudFile.Name))
            {
                continue;
            }

            // Root items have no parent, so their path is just "/" plus the name. Slashes are then
            // turned into the system's directory separator and the result is appended to the base
            // path. For example, on Windows "C:\Sync" plus "/A/b.fdx" gives "C:\Sync\A\b.fdx".
            cloudFile.FullPath = cloudFile.ParentId == null ? "/" + cloudFile.Name : _cloudFileManager.GetFullPath(cloudFile);
            string filePath = cloudFile.FullPath.Replace('/', Path.DirectorySeparatorChar);
            string? parentPath = Path.GetDirectoryName(filePath);
            string localFilePath = _localBasePath + filePath;

            // Names or parent chains holding segments such as ".." could resolve outside the root.
            // Such files are logged and skipped without being counted or marked processed.
            if (!IsWithinLocalBasePath(localFilePath))
            {
                ActivityLog.LogWarning("Cloud Scanner: "+ cloudFile.Name +" skipped, its path leads outside the local folder.");
                continue;
            }

            // Branch for files present on both sides. Every file that reaches the end of this
            // branch adds to FilesEnqueued and is marked processed, including those for which
            // nothing was queued.
            if (File.Exists(localFilePath))
            {
                FileInfo fileInfo = new(localFilePath);

                // Handle cloud deletion immediately if bidirectional sync
                if (_biDirectionalSync && cloudFile.DeletedAt.HasValue)
                {
                    // Deletion takes priority over timestamps. Without bidirectional sync, a
                    // deleted cloud file falls through to the timestamp checks below.
                    EnqueueFile(cloudFile, localFilePath, FileSyncAction.DeleteLocal);
                }
                // File exists in both cloud and local! Compare details,
                // update local file IF needed!
                else if (fileInfo.LastWriteTimeUtc > cloudFile.UpdatedAt) // Local updated
                {
                    ActivityLog.LogDebug($"{cloudFile.Name} (queued for uploading (local: {fileInfo.LastWriteTimeUtc} vs cloud: {cloudFile.UpdatedAt})");
                    ActivityLog.LogInfo("Cloud Scanner: "+ cloudFile.Name +" queued for uploading (different timestamps).");
                    // The upload is queued whether or not bidirectional sync is on; only the
                    // cloud-to-local actions are gated by that flag.
                    EnqueueFile(cloudFile, localFilePath, FileSyncAction.Upload);
                }
                else if (fileInfo.LastWriteTimeUtc < cloudFile.UpdatedAt) // Cloud updated
                {
                    // In one-way mode, a newer cloud copy is left alone, but the file still
                    // reaches the counters at the end of the branch.
                    if (_biDirectionalSync)
                    {
                        ActivityLog.LogDebug($"{cloudFile.Name} (queued for downloading (local: {fileInfo.LastWriteTimeUtc} vs cloud: {cloudFile.UpdatedAt})");
                        ActivityLog.LogInfo("Cloud Scanner: "+ cloudFile.Name +" queued for downloading (different timestamps).");
                        if (!string.IsNullOrEmpty(parentPath))
                            _localFileManager.CreateDirectory(parentPath);

                        EnqueueFile(cloudFile, localFilePath, FileSyncAction.Download);
                    }
                }
                else
                {
                    // Timestamps are identical but content may differ.
                    // This is important when a download or upload is interrupted: the file's timestamp will be set, but its content  will be incompelete, so we need to compare sizes.
                    bool isSameCheckSum = true;
                    string? localChecksum = null;
                    if (!string.IsNullOrEmpty(cloudFile.Checksum))
                    {
                        // The local file is read in full for its checksum only when the cloud has
                        // a checksum to compare it with.
                        localChecksum = await LocalFileManager.CalculateChecksumAsync(localFilePath,
                            cancellationToken);
                        isSameCheckSum = localChecksum == cloudFile.Checksum;
                    }
                    // Example: an interrupted download that wrote 4096 of 10000 bytes, with the
                    // cloud time already applied, gives isSameSize false and enters conflict
                    // handling.
                    bool isSameSize = fileInfo.Length == cloudFile.FileSize;

                    if ( ! (isSameSize && isSameCheckSum))
                    {
                        if (!isSameSize) ActivityLog.LogInfo("Cloud Scanner: "+ cloudFile.Name +" has a conflict (size).");
                        if (!isSameCheckSum) ActivityLog.LogInfo("Cloud Scanner: "+ cloudFile.Name +" has a conflict (checksum).");
                        // The strategy is read through the callback at this point, so a setting
                        // changed during a scan applies to the conflicts found after the change.
                        ConflictResolutionStrategy strategy = _conflictResolutionStrategy();
                        // Keeping the local version uploads it in either sync mode, like the
                        // newer-local case above.
                        if (strategy == ConflictResolutionStrategy.KeepLocal)
                        {
                            ActivityLog.LogDebug($"{cloudFile.Name} (conflict resolved by uploading (sizeMatch: {isSameSize}, checksumMatch: {isSameCheckSum})");
                            ActivityLog.LogInfo("Cloud Scanner: "+ cloudFile.Name +" conflict resolved by uploading (size/checksum).");
                            EnqueueFile(cloudFile, localFilePath, FileSyncAction.Upload);
                            RaiseConflictResolved(cloudFile.Name, strategy, FileSyncAction.Upload, "Keeping local version (uploading to cloud)");
                        }
                        else if (strategy == ConflictResolutionStrategy.KeepCloud && _biDirectionalSync)
                        {
                            // This repeats the condition already tested on the else-if. Without
                            // bidirectional sync, KeepCloud does not enter this branch and ends in
                            // the final else, where the file is skipped.
                            if (_biDirectionalSync)
                            {
                                ActivityLog.LogDebug($"{cloudFile.Name} (conflict resolved by downloading (sizeMatch: {isSameSize}, checksumMatch: {isSameCheckSum})");
                                ActivityLog.LogInfo("Cloud Scanner: "+ cloudFile.Name +" conflict resolved by downloading (size/checksum).");
                                if (!string.IsNullOrEmpty(parentPath))
                                    _localFileManager.CreateDirectory(parentPath);

                                EnqueueFile(cloudFile, localFilePath, FileSyncAction.Download);
                                RaiseConflictResolved(cloudFile.Name, strategy, FileSyncAction.Download, "Keeping cloud version (downloading)");
                            }
                        }
                        else if (strategy == ConflictResolutionStrategy.KeepBoth)
                        {
                            // Without bidirectional sync, KeepBoth does nothing here but still
                            // reaches the counters after the conflict block.
                            if (_biDirectionalSync)
                            {
                                // Finds the first free numeric suffix, added after the extension.
                                // For example, with "b.fdx-1" already present, the local copy
                                // becomes "b.fdx-2".
                                int counter = 0;
                                string newLocalFilePath;
                                do
                                {
                                    counter++;
                                    newLocalFilePath = localFilePath + $"-{counter}";
                                } while (File.Exists(newLocalFilePath));

                                // Renaming first frees the original path, so the download queued
                                // below writes the cloud version there while the renamed local
                                // copy is kept beside it.
                                _localFileManager.RenameFile(localFilePath, newLocalFilePath, false);
                                ActivityLog.LogDebug($"{cloudFile.Name} (conflict resolved by renaming (sizeMatch: {isSameSize}, checksumMatch: {isSameCheckSum})");
                                ActivityLog.LogInfo("Cloud Scanner: "+ cloudFile.Name +" conflict resolved by renaming to "+ newLocalFilePath +" (size/checksum).");

                                if (!string.IsNullOrEmpty(parentPath))
                                    _localFileManager.CreateDirectory(parentPath);

                                EnqueueFile(cloudFile, localFilePath, FileSyncAction.Download);
                                // The event reports CreateConflictCopy, while the action actually
                                // queued is a Download of the cloud version to the original path.
                                RaiseConflictResolved(cloudFile.Name, strategy, FileSyncAction.CreateConflictCopy, "Keeping both (local renamed, downloading cloud)");
                            }
                        }
                        else if (strategy == ConflictResolutionStrategy.KeepNewest)
                        {
                            // Equal timestamps already mean neither side is newer, so KeepNewest
                            // leaves both files as they are and only reports the conflict.
                            ActivityLog.LogDebug($"{cloudFile.Name} (conflict resolved by skipping (sizeMatch: {isSameSize}, checksumMatch: {isSameCheckSum})");
                            ActivityLog.LogInfo("Cloud Scanner: "+ cloudFile.Name +" conflict resolved by skipping.");
                            RaiseConflictResolved(cloudFile.Name, strategy, FileSyncAction.Update, "Keeping newest version (files in sync)");
                            cloudFile.Processed = true;
                            continue; // Skip adding to EnqueueFile since no action was taken
                        }
                        else
                        {
                            // Reached by any other strategy value, and by KeepCloud in one-way
                            // mode. The file is marked processed without being counted as
                            // enqueued.
                            cloudFile.Processed = true;
                            continue; // Skip adding to EnqueueFile since no action was taken
                        }
                    }
                    localChecksum = null;
                }

                FilesEnqueued++;
                cloudFile.Processed = true;
            }
            else
            {
                // File doesn't exist local side
                // Check if local is the same file but allowed to be renamed
                if (!HandleRenamedFile(cloudFile, localFilePath))
                {
                    // File doesn't exist local side, has not been renamed
                    HandleNewFileDownload(cloudFile, localFilePath);
                }
                // Files missing locally are marked processed here but not counted.
                // HandleNewFileDownload adds to FilesEnqueued itself when it queues a download.
                cloudFile.Processed = true;
            }
            // Yield control periodically so UI thread can process
            // window activation and caption button input.
            if (FilesScanned % 100 == 0)
                await Task.Yield();
        }

        ActivityLog.LogDebug($"Successfully processed {FilesScanned} files, enqueued {FilesEnqueued}");
    }

    /// <summary>
    /// Processes the project listings: iterates over projects fetched from cloud,
    /// checking each one with the local client file system.
    /// </summary>
    public Task ProcessProjectsAsync(CancellationToken cancellationToken = default)
    {
        // Full project pass, used when the project manager has no previous listing. It runs
        // synchronously and returns a completed task, so cancellation is seen only between
        // projects. Deleted projects are skipped, never removed locally here.
        var cloudProjects = _cloudProjectManager.GetAll();
        foreach (var cloudProject in cloudProjects)
        {
            cancellationToken.ThrowIfCancellationRequested();

            ProjectScanned++;

            if (cloudProject.DeletedAt.HasValue)
            {
                continue;
            }

            // Same path building as for files, with the project title as the folder name.
            cloudProject.FullPath = cloudProject.ParentId == null ? "/" + cloudProject.Title : _cloudProjectManager.GetFullPath(cloudProject);
            string filePath = cloudProject.FullPath.Replace('/', Path.DirectorySeparatorChar);
            string localFilePath = _localBasePath + filePath;

            if (!IsWithinLocalBasePath(localFilePath))
            {
                ActivityLog.LogWarning("Cloud Scanner: project "+ cloudProject.Title +" skipped, its path leads outside the local folder.");
                continue;
            }

            // An existing folder only gets its metadata refreshed. A missing folder is first tried
            // as a rename from the previous title, and created when no old folder is found.
            if (Directory.Exists(localFilePath))
            {
                EnsureProjectMetadataFiles(localFilePath, cloudProject);
            }
            else
            {
                // At least two history entries are needed for the ^2 index below; a single entry
                // holds only the current title.
                if (cloudProject.RenamedAt.HasValue && cloudProject.TitleHistory != null && cloudProject.TitleHistory.Length > 1)
                {

                    // Builds the pre-rename path by swapping the current title for the previous
                    // entry in the title history (the second to last). Only the last segment of
                    // the full local path is swapped.
                    string oldLocalFilePath = Path.Combine(Path.GetDirectoryName(localFilePath)!, cloudProject.TitleHistory[^2].Title);
                    // If the rename is not applied (old folder missing, path outside the root, or
                    // one-way mode), the project falls through to HandleNewProject, which does
                    // nothing in one-way mode either.
                    if (HandleRenamedProject(oldLocalFilePath, localFilePath, cloudProject))
                    {
                        continue;
                    }

                }

                HandleNewProject(localFilePath, cloudProject);
            }
        }

        ActivityLog.LogDebug($"Successfully processed {ProjectScanned} projects");

        return Task.CompletedTask;
    }

    /// <summary>
    /// Incremental file pass. Each current item is checked for deletion, rename, absence from disk,
    /// and change since the previous snapshot. Previous items whose ids are missing from the
    /// current listing are then treated as removed from the cloud.
    /// </summary>
    private async Task ProcessFileChangesAsync(CancellationToken cancellationToken)
    {

        // Compare, get files that are modified, created and deleted from previous list.
        List<CloudFile> currentItems = _cloudFileManager.GetAll();
        // This is the previous snapshot; the removal loop below walks it against the ids of the
        // current listing.
        List<CloudFile> previousItems = _cloudFileManager.GetAllPrev();

        // ToDictionary throws on ids that are equal ignoring case. ScanAsync's catch would then
        // count, log and rethrow it as a failed scan.
        var currentItemsById = currentItems.ToDictionary(f => f.Id, StringComparer.OrdinalIgnoreCase);


        int itemsAdded = 0;
        int itemsRemoved = 0;
        int itemsModified = 0;
        foreach (var cloudItem in currentItems)
        {
            cancellationToken.ThrowIfCancellationRequested();
            FilesScanned++;

            if (!IsFileAllowed(cloudItem.Name))
            {
                continue;
            }

            cloudItem.FullPath = cloudItem.ParentId == null ? "/" + cloudItem.Name : _cloudFileManager.GetFullPath(cloudItem);

            // The fallback applies only when GetFullPath returns null; it places the item directly
            // under the root by name.
            string filePath = cloudItem.FullPath?.Replace('/', Path.DirectorySeparatorChar) ?? Path.DirectorySeparatorChar + cloudItem.Name;
            string localFilePath = _localBasePath + filePath;

            if (!IsWithinLocalBasePath(localFilePath))
            {
                ActivityLog.LogWarning("Cloud Scanner: "+ cloudItem.Name +" skipped, its path leads outside the local folder.");
                continue;
            }

            // The result stands in for the earlier version of this item in HasFileChanged below. A
            // null result means no modification check is made for it.
            var previousCloudItem = _cloudFileManager.FindById(cloudItem.Id, true);

            // A deleted item goes only to HandleDeletedFile. It is neither marked processed nor
            // reaches the yield check.
            if (cloudItem.DeletedAt.HasValue)
            {
                if (HandleDeletedFile(cloudItem, localFilePath))
                {
                    itemsRemoved++;
                }
            }
            else
            {
                // As in the full scan, a rename is tried only when the new name is missing locally.
                // One that has been applied ends the handling of this item, so it is not also
                // checked for modification.
                if (!File.Exists(localFilePath) && HandleRenamedFile(cloudItem, localFilePath))
                {
                    continue;
                }

                // In one-way mode, new or changed cloud files are not acted on in this pass, but
                // they are still marked processed.
                if (_biDirectionalSync)
                {
                    if (!File.Exists(localFilePath))
                    {
                        HandleNewFileDownload(cloudItem, localFilePath);
                        itemsAdded++;
                    }
                    else if (previousCloudItem != null && HasFileChanged(previousCloudItem, cloudItem))
                    {
                        ActivityLog.LogDebug("Modified file detected: "+ cloudItem.Name +", local is at "+ localFilePath);
                        ActivityLog.LogInfo($"Cloud Scanner: {cloudItem.Name} was modified in cloud, queued to download to {localFilePath}.");
                        EnqueueFile(cloudItem, localFilePath, FileSyncAction.Download);
                        FilesEnqueued++;
                        itemsModified++;
                    }
                }
                cloudItem.Processed = true;

                if (FilesScanned % 100 == 0)
                    await Task.Yield();
            }

        }

        // Track removed items
        // Detect file removal from cloud, and remove local copy.
        if (_biDirectionalSync)
        {
            // count++ tests the value before it is incremented, so the first previous item yields,
            // then every hundredth after it.
            int count = 0;
            foreach (var cloudItem in previousItems)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!IsFileAllowed(cloudItem.Name))
                {
                    continue;
                }

                // An id missing from the current listing marks a removed item. Matching ignores
                // case, following the dictionary's comparer.
                if (!currentItemsById.ContainsKey(cloudItem.Id))
                {
                    cloudItem.FullPath = cloudItem.ParentId == null ? "/" + cloudItem.Name : _cloudFileManager.GetFullPath(cloudItem);
                    string filePath = cloudItem.FullPath?.Replace('/', Path.DirectorySeparatorChar) ?? Path.DirectorySeparatorChar + cloudItem.Name;
                    string localFilePath = _localBasePath + filePath;
                    ActivityLog.LogDebug("Removed file detected: "+ cloudItem.Name +", local is at "+ localFilePath);
                    ActivityLog.LogInfo($"Cloud Scanner: {cloudItem.Name} was removed from cloud, queued for removal, local is at {localFilePath}.");

                    // An item whose path falls outside the root, or whose file no longer exists
                    // locally, still adds to itemsRemoved, although nothing is queued for it.
                    if (IsWithinLocalBasePath(localFilePath) && File.Exists(localFilePath))
                    {
                        EnqueueFile(cloudItem, localFilePath, FileSyncAction.DeleteLocal);
                        FilesEnqueued++;
                    }
                    itemsRemoved++;
                }

                if (count++ % 100 == 0)
                    await Task.Yield();
            }
        }

        ActivityLog.LogDebug($"Completed - {itemsAdded} added, {itemsModified} modified, {itemsRemoved} removed");
    }

    /// <summary>
    /// Incremental project pass. In bidirectional mode, deleted projects and projects gone from the
    /// listing have their folders deleted directly rather than queued. Renames move the old folder,
    /// new or locally missing projects are created, and changed ones get their metadata rewritten.
    /// </summary>
    private async Task ProcessProjectChangesAsync(CancellationToken cancellationToken)
    {
        string methodName = $"CloudScanner.ProcessProjectChangesAsync";
        ActivityLog.LogDebug($"{methodName}: Starting processing cloud project changes");

        // Compare, get projects that are modified, created and deleted from previous list.
        List<CloudProject> currentItems = _cloudProjectManager.GetAll();
        List<CloudProject> previousItems = _cloudProjectManager.GetAllPrev();

        // As with files, ids that are equal ignoring case make ToDictionary throw and fail the
        // scan.
        var currentItemsById = currentItems.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);

        int itemsAdded = 0;
        int itemsRemoved = 0;
        foreach (var cloudProject in currentItems)
        {
            cancellationToken.ThrowIfCancellationRequested();

            ProjectScanned++;

            cloudProject.FullPath = cloudProject.ParentId == null ? "/" + cloudProject.Title : _cloudProjectManager.GetFullPath(cloudProject);
            string filePath = cloudProject.FullPath?.Replace('/', Path.DirectorySeparatorChar) ?? Path.DirectorySeparatorChar + cloudProject.Title;
            string localFilePath = _localBasePath + filePath;

            if (!IsWithinLocalBasePath(localFilePath))
            {
                ActivityLog.LogWarning("Cloud Scanner: project "+ cloudProject.Title +" skipped, its path leads outside the local folder.");
                continue;
            }

            var previousCloudProject = _cloudProjectManager.FindById(cloudProject.Id, true);

            // Deleted projects are counted in itemsRemoved whether or not a folder was deleted.
            if (cloudProject.DeletedAt.HasValue)
            {
                ActivityLog.LogDebug("Deleted cloud project detected: "+ cloudProject.Title +", local is at "+ localFilePath);
                ActivityLog.LogInfo($"Cloud Scanner: {cloudProject.Title} was deleted in Cloud, queued to delete {localFilePath}.");
                if (_biDirectionalSync && Directory.Exists(localFilePath))
                {
                        // Unlike files, the folder is removed at once through the local file
                        // manager instead of through the event queue.
                        _localFileManager.DeleteProject(localFilePath);
                }
                itemsRemoved++;
            }
            else
            {
                if (cloudProject.RenamedAt.HasValue && cloudProject.TitleHistory != null && cloudProject.TitleHistory.Length > 1)
                {

                    // Same pre-rename path rule as the full scan: the previous title is the second
                    // to last history entry, and it takes the place of the last path segment.
                    string oldLocalFilePath = Path.Combine(Path.GetDirectoryName(localFilePath)!, cloudProject.TitleHistory[^2].Title);
                    if (HandleRenamedProject(oldLocalFilePath, localFilePath, cloudProject))
                    {
                        continue;
                    }
                }

                // A project not found in the previous snapshot, or one whose folder is missing, is
                // created. HandleNewProject returns early in one-way mode, but itemsAdded still
                // counts the project.
                if (previousCloudProject == null || !Directory.Exists(localFilePath))
                {
                    ActivityLog.LogDebug($"{methodName}: New project detected: {cloudProject.Title}, local is at {localFilePath}");
                    ActivityLog.LogInfo($"Cloud Scanner: New project detected: {cloudProject.Title} in cloud, local created at {localFilePath}.");
                    HandleNewProject(localFilePath, cloudProject);
                    itemsAdded++;
                }
                else
                {
                    // Metadata is rewritten only when the snapshots differ in time, title,
                    // description, genre or logline, and only in bidirectional mode.
                    if (Directory.Exists(localFilePath) && HasProjectChanged(previousCloudProject, cloudProject))
                    {
                        ActivityLog.LogDebug($"{methodName}: Project metadata updated: {cloudProject.Title}, updating metadata at {localFilePath}");
                        ActivityLog.LogInfo($"Cloud Scanner: Project {cloudProject.Title} metadata updated.");
                        EnsureProjectMetadataFiles(localFilePath, cloudProject);
                    }

                    if (ProjectScanned % 100 == 0)
                        await Task.Yield();
                }
            }

        }

        // Track removed projects
        // Detect project removal from cloud, and remove local copy.
        if (_biDirectionalSync)
        {
            int count = 0;
            foreach (var cloudProject in previousItems)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!currentItemsById.ContainsKey(cloudProject.Id))
                {
                    // The previous item's stored FullPath is used as it is, and the title directly
                    // under the root when that value is null.
                    string filePath = cloudProject.FullPath?.Replace('/', Path.DirectorySeparatorChar) ?? Path.DirectorySeparatorChar + cloudProject.Title;
                    string localFilePath = _localBasePath + filePath;
                    ActivityLog.LogDebug("Removed project detected: "+ cloudProject.Title +", local is at "+ localFilePath);
                    ActivityLog.LogInfo($"Cloud Scanner: {cloudProject.Title} was removed from cloud, queued to remove, local is at {localFilePath}.");

                    // An outside path or a folder already gone is still counted as removed.
                    if (IsWithinLocalBasePath(localFilePath) && Directory.Exists(localFilePath))
                    {
                        _localFileManager.DeleteProject(localFilePath);
                    }
                    itemsRemoved++;
                }

                if (count++ % 100 == 0)
                    await Task.Yield();
            }
        }

        ActivityLog.LogDebug($"Completed - {itemsAdded} added, {itemsRemoved} removed");

    }
    #endregion

    #region Scanning section for Clouds
    /// <summary>
    /// Performs the core scan: fetches cloud metadata and local file lists,
    /// compares them, and enqueues files for transfer or deletion.
    /// </summary>
    public async Task ScanAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {

        // Runs one pass: reset counters and listing errors, list, reconcile projects and then
        // files, and record the time on success. Cancellation is logged and rethrown. Other
        // exceptions are counted, logged, reported as network errors when they look like HTTP
        // failures, and rethrown, so the stored timestamp moves forward only after a pass without
        // exceptions.
        ActivityLog.LogDebug($"Starting cloud scan");
        
        ResetStatistics();
        _cloudProjectManager.ResetListErrorCount();
        _cloudFileManager.ResetListErrorCount();
        ProjectScanned = 0;
        
        // Record the PREVIOUS scan timestamp before updating to the NEXT scan.
        _previousScanTimestamp = _latestScanTimestamp;

        ActivityLog.LogInfo("Cloud Scanner: Scan started.");
        try
        {
            // A 4xx listing error makes ListAsync return early without throwing, so the pass
            // continues with whatever the managers hold.
            await ListAsync(forceRefresh, cancellationToken);
            
            ActivityLog.LogDebug($"Cloud files loaded ({_cloudFileManager.Count} files)");

            // Projects go first, so a renamed folder has its new name before the files in it are
            // looked up under their new paths.
            if (_cloudProjectManager.GetAllPrev().Count == 0)
                await ProcessProjectsAsync(cancellationToken); //first scan ever, just process all projects
            else
                await ProcessProjectChangesAsync(cancellationToken);

            // Full or incremental is decided separately for each manager, so files may get a full
            // pass while projects get an incremental one, or the other way round.
            if (_cloudFileManager.GetAllPrev().Count == 0)
                await ProcessFilesAsync(cancellationToken); //first scan ever, just process all files 
            else
                await ProcessFileChangesAsync(cancellationToken); //lets find some changes
            
            // The recorded time is when processing ended, not when listing began.
            DateTime scanTime = DateTime.UtcNow;
            _latestScanTimestamp = scanTime;
            _appSettings.LastSuccessfulCloudSync = scanTime;
            _appSettings.Save();

            ActivityLog.LogDebug($"Successfully completed - {FilesScanned} files, {ProjectScanned} projects, {FilesEnqueued} enqueued, {ErrorsEncountered} errors");
            if (ErrorsEncountered > 0)
                ActivityLog.LogWarning($"Cloud Scanner: Completed: {FilesScanned} files, {ProjectScanned} projects, {FilesEnqueued} enqueued, {ErrorsEncountered} errors.");
            else
                ActivityLog.LogSuccess($"Cloud Scanner: Completed: {FilesScanned} files, {ProjectScanned} projects, {FilesEnqueued} enqueued.");
        }
        catch (OperationCanceledException)
        {
            ActivityLog.LogDebug($"Cancelled - {FilesScanned} files, {ProjectScanned} projects, {FilesEnqueued} enqueued, {ErrorsEncountered} errors");
            ActivityLog.LogWarning($"Cloud Scanner: Cancelled: files: {FilesScanned} files, {ProjectScanned} projects, {FilesEnqueued} enqueued, {ErrorsEncountered} errors before cancellation.");
            throw;
        }
        catch (Exception e)
        {
            ErrorsEncountered++;
            ActivityLog.LogDebug($"Error - {e.Message}");
            ActivityLog.LogError("Cloud Scanner: Scan failed: "+ e.Message +".");

            // Detect network-specific failures to notify the UI
            if (e is System.Net.Http.HttpRequestException ||
                e is System.Threading.Tasks.TaskCanceledException ||
                e.InnerException is System.Net.Http.HttpRequestException)
            {
                // Raised when the exception, or its inner exception, is an HttpRequestException,
                // or when it is a TaskCanceledException; the exception is rethrown in every case.
                RaiseNetworkError(e);
            }
            throw;
        }
    }

    /// <summary>
    /// Refreshes projects, then all files, then each project's files in turn. A client (4xx) error
    /// at any stage stops the listing, while other errors on a per-project listing are retried up
    /// to ProjectListMaxAttempts times.
    /// </summary>
    public async Task ListAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        // Error state is reset before each listing call, so ListErrorCount and the 4xx flag read
        // afterwards reflect only that call.
        _cloudProjectManager.ResetListErrorCount();
        await _cloudProjectManager.ListAsync(forceRefresh, null, cancellationToken);

        if (_cloudProjectManager.LastListErrorWasClientError)
        {
            ActivityLog.LogError("Cloud: Failed to list projects - client error (4xx). Aborting.");
            return;
        }

        _cloudFileManager.ResetListErrorCount();
        await _cloudFileManager.ListAsync(forceRefresh, null, cancellationToken);

        if (_cloudFileManager.LastListErrorWasClientError)
        {
            ActivityLog.LogError("Cloud: Failed to list files - client error (4xx). Aborting.");
            return;
        }

        
        // Retry fetching files for each project 
        // in case some project file list was not ready
        List<CloudProject> projects = _cloudProjectManager.GetAll();
        foreach (CloudProject project in projects)
        {
            // Each project's file list is requested again until it returns without errors, waiting
            // 60 seconds between attempts. After ProjectListMaxAttempts failed attempts the project
            // is counted as an error and left for the next scan; cancellation or a 4xx error ends
            // the loop early.
            int attempt = 0;
            do
            {
                attempt++;
                _cloudFileManager.ResetListErrorCount();
                // The project id narrows this listing to the one project. A successful call ends
                // the loop after the first attempt.
                await _cloudFileManager.ListAsync(forceRefresh, project.Id, cancellationToken);

                if (_cloudFileManager.LastListErrorWasClientError)
                {
                    ActivityLog.LogError($"Cloud: Failed to list files for project '{project.Title}' - client error (4xx). Aborting.");
                    return;
                }

                // Example: a project fails on attempts 1 and 2, with 60-second waits after each.
                // Attempt 3 fails too, so it is counted once and the loop moves on to the next
                // project.
                if (_cloudFileManager.ListErrorCount > 0 && attempt >= ProjectListMaxAttempts)
                {
                    ErrorsEncountered++;
                    ActivityLog.LogError($"Cloud: Failed to list files for project '{project.Title}' after {attempt} attempts.");
                    break;
                }

                if (_cloudFileManager.ListErrorCount > 0)
                {
                    ActivityLog.LogDebug("Cloud files list not yet ready.");
                    // Task.Delay observes the token, so cancelling during the wait throws and ends
                    // the scan as cancelled.
                    await Task.Delay(60000, cancellationToken);
                }

            } while (_cloudFileManager.ListErrorCount > 0);
        }
        
        ActivityLog.LogDebug($"Cloud metadata loaded ({_cloudFileManager.Count} files, {_cloudProjectManager.Count} projects)");
    }
    #endregion
    #region Scanner

    /// <summary>
    /// Refuses to start while IsRunning is true, stores the switches that the scan reads, and
    /// launches ScanAsync on the thread pool. The task is kept in _scanTask and not awaited here,
    /// so exceptions from the scan surface only through that task.
    /// </summary>
    public void Start(bool forceRefresh = false, bool deleteCloudCopy = false, bool biDirectionalSync = false)
    {
        if (IsRunning)
        {
            throw new InvalidOperationException("Scanner is already running");
        }
        _forceRefresh = forceRefresh;
        _deleteCloudCopy = deleteCloudCopy;
        _biDirectionalSync = biDirectionalSync;
        // Each start gets a new token source, so a stop issued for an earlier run does not cancel
        // this one.
        _cancellationTokenSource = new CancellationTokenSource();
        _scanTask = Task.Run(() => ScanAsync(_forceRefresh, _cancellationTokenSource.Token));
        
        ActivityLog.LogDebug($"Successfully started scanner");
    }
    #endregion
    
  
    /// <summary>
    /// Wraps a cloud file in a Syncing event for the event processor. A failure to build or enqueue
    /// it is counted in ErrorsEncountered and logged, and the scan goes on. Callers update
    /// FilesEnqueued themselves after this returns.
    /// </summary>
    private void EnqueueFile(CloudFile cloudFile,string filePath,FileSyncAction action)
    {
        try
        {
            
            FileEventItem fileEvent = FileEventItem.CreateCloudFileItem(
                FileSystemEventType.Syncing,
                filePath,
                null,
                 action,
                cloudFile);

            _eventProcessor.EnqueueEvent(fileEvent);
        }
        catch (Exception ex)
        {
            ErrorsEncountered++;
            ActivityLog.LogDebug($"Error enqueuing cloud file {cloudFile.Name} - {ex.Message}");
        }
    }

    /// <summary>
    /// Determines if a cloud file has been modified by comparing timestamp and checksum.
    /// </summary>
    private static bool HasFileChanged(CloudFile previousFile, CloudFile currentFile)
    {
        // Check checksum first (most reliable for content changes)
        if (!string.IsNullOrEmpty(previousFile.Checksum) && !string.IsNullOrEmpty(currentFile.Checksum))
        {
            // Checksums compare ignoring case. If either side lacks a checksum, the decision moves
            // on to timestamp and size.
            if (!previousFile.Checksum.Equals(currentFile.Checksum, StringComparison.OrdinalIgnoreCase))
            {
                return true; // Content changed
            }
        }

        // Check timestamp - if server timestamp is newer, file was modified
        if (previousFile.UpdatedAt != currentFile.UpdatedAt)
        {
            // The test is inequality, so an earlier server time also counts as a change, not only
            // a newer one.
            return true;
        }

        // Check file size as fallback
        if (previousFile.FileSize != currentFile.FileSize)
        {
            // Example: equal checksums (or none) and equal UpdatedAt, with sizes 10 and 12,
            // returns true here.
            return true;
        }

        return false; // No changes detected
    }

    /// <summary>
    /// Determines if cloud metadata has changed compared to previous cloud snapshot.
    /// </summary>
    private static bool HasProjectChanged(CloudProject previousProject, CloudProject currentProject)
    {
        // Check timestamp - if server timestamp is newer, metadata was modified
        if (previousProject.UpdatedAt != currentProject.UpdatedAt)
        {
            // Any difference in UpdatedAt counts, whichever way it goes.
            return true;
        }

        // Check title changes
        if (!string.Equals(previousProject.Title, currentProject.Title, StringComparison.Ordinal))
        {
            // Ordinal comparison, so a change of letter case alone counts as a change, as it does
            // for the fields below.
            return true;
        }

        // Check description changes
        if (!string.Equals(previousProject.Description, currentProject.Description, StringComparison.Ordinal))
        {
            return true;
        }

        // Check genre changes
        if (!string.Equals(previousProject.Genre, currentProject.Genre, StringComparison.Ordinal))
        {
            return true;
        }

        // Check logline changes
        if (!string.Equals(previousProject.Logline, currentProject.Logline, StringComparison.Ordinal))
        {
            return true;
        }

        return false; // No changes detected
    }

    /// <summary>
    /// Returns true only when a local file under the previous name was moved to the new path. Any
    /// unmet precondition returns false, so callers go on to treat the file as new or changed.
    /// </summary>
    private bool HandleRenamedFile(CloudFile cloudFile, string localFilePath)
    {
        // Handle file rename in cloud, update local file
        if (!_biDirectionalSync)
            return false;

        if (!cloudFile.RenamedAt.HasValue)
            return false;

        if (cloudFile.NameHistory == null || cloudFile.NameHistory.Length <= 1)
            return false;

        // The previous name is the second to last history entry. Only the file name at the end of
        // the full local path is replaced; folder segments holding the same text stay.
        string oldLocalFilePath = Path.Combine(Path.GetDirectoryName(localFilePath)!, cloudFile.NameHistory[^2].Name);
        // Both ends of the move must stay inside the root, since the old name comes from the cloud
        // history.
        if (!IsWithinLocalBasePath(oldLocalFilePath) || !IsWithinLocalBasePath(localFilePath))
            return false;

        if (!File.Exists(oldLocalFilePath))
            return false;

        // Rename the local file to match cloud name
        ActivityLog.LogInfo("Cloud Scanner: "+ cloudFile.Name +" was renamed from "+ cloudFile.NameHistory[^2].Name);
        ActivityLog.LogDebug("Renamed in cloud: was "+ cloudFile.NameHistory[^2].Name +", now "+ cloudFile.Name);
        // Callers reach this only after finding the new path missing locally. An exception from
        // the move propagates up to ScanAsync's catch and fails the pass.
        File.Move(oldLocalFilePath, localFilePath);

        return true;
    }

    private void HandleNewFileDownload(CloudFile cloudFile, string localFilePath)
    {
        // If bidirectional sync is enabled, download new files from cloud to local
        if (!_biDirectionalSync)
            return;

        // A cloud file that is deleted and also missing locally needs no action, so nothing is
        // queued.
        if (cloudFile.DeletedAt.HasValue)
            return;

        ActivityLog.LogInfo($"Cloud Scanner: {cloudFile.Name} queued for downloading to {localFilePath}.");
        EnqueueFile(cloudFile, localFilePath, FileSyncAction.Download);
        FilesEnqueued++;
    }

    /// <summary>
    /// Returns true only when a local deletion was queued; the incremental pass counts that as a
    /// removed item.
    /// </summary>
    private bool HandleDeletedFile(CloudFile cloudFile, string localFilePath)
    {
        if (!_biDirectionalSync)
            return false;

        if (!cloudFile.DeletedAt.HasValue)
            return false;

        if (!File.Exists(localFilePath))
            return false;

        // Handle file deletion in cloud, delete local file if it exists
        ActivityLog.LogDebug("Deleted cloud file detected: "+ cloudFile.Name +", local is at "+ localFilePath);
        ActivityLog.LogInfo("Cloud Scanner: "+ cloudFile.Name +" was deleted in Cloud, queued for local deletion.");
        EnqueueFile(cloudFile, localFilePath, FileSyncAction.DeleteLocal);
        FilesEnqueued++;
        return true;
    }

    /// <summary>
    /// Metadata is rewritten when the cloud project is newer than project.fdm, or when the
    /// timestamp check is disabled. Cover art is written only when cover.art is missing, so changed
    /// art is not fetched again here.
    /// </summary>
    private void EnsureProjectMetadataFiles(string localFilePath, CloudProject cloudProject)
    {
        if (!_biDirectionalSync)
            return;

        if (IsCloudProjectNewerThanMetadataFile(localFilePath, cloudProject))
        {
            WriteProjectMetadataFile(localFilePath, cloudProject);
        }

        if (!File.Exists(Path.Combine(localFilePath, "cover.art")))
        {
            WriteProjectCoverArt(localFilePath, cloudProject);
        }
    }

    /// <summary>
    /// Moves the whole folder, then rewrites metadata and cover art without the timestamp check.
    /// TitleHistory is dereferenced with "!" because both callers check that it has more than one
    /// entry first.
    /// </summary>
    private bool HandleRenamedProject(string oldLocalFilePath, string newLocalFilePath, CloudProject cloudProject)
    {
        if (!_biDirectionalSync)
            return false;

        if (!IsWithinLocalBasePath(oldLocalFilePath) || !IsWithinLocalBasePath(newLocalFilePath))
            return false;

        if (!Directory.Exists(oldLocalFilePath))
            return false;

        // Rename the local directory to match cloud name
        ActivityLog.LogInfo($"Cloud Scanner: {cloudProject.Title} was renamed from {cloudProject.TitleHistory![^2].Title}");
        ActivityLog.LogDebug($"Renamed in cloud: was {cloudProject.TitleHistory[^2].Title}, now {cloudProject.Title}");
        Directory.Move(oldLocalFilePath, newLocalFilePath);

        WriteProjectMetadataFile(newLocalFilePath, cloudProject);
        WriteProjectCoverArt(newLocalFilePath, cloudProject);

        return true;
    }

    /// <summary>
    /// In one-way mode nothing is created locally. Otherwise the project is added through the local
    /// file manager before metadata and cover art are written into its folder.
    /// </summary>
    private void HandleNewProject(string localFilePath, CloudProject cloudProject)
    {
        if (!_biDirectionalSync)
            return;

        ActivityLog.LogDebug("Created a new directory: "+ localFilePath);
        ActivityLog.LogInfo("Sync: Created a new directory: "+ localFilePath);
        _localFileManager.AddProject(localFilePath);
        WriteProjectMetadataFile(localFilePath, cloudProject);
        WriteProjectCoverArt(localFilePath, cloudProject);
    }

    private void WriteProjectMetadataFile(string localDirectoryPath, CloudProject cloudProject)
    {
        _cloudProjectManager.WriteProjectMetadataFile(localDirectoryPath, cloudProject);
    }

    /// <summary>
    /// Both paths are normalized with GetFullPath, which resolves "." and ".." segments, and the
    /// base gets a trailing separator so a sibling such as "C:\Sync2" does not match the root
    /// "C:\Sync". For example, "C:\Sync\..\x.fdx" becomes "C:\x.fdx" and fails. The root itself,
    /// without a trailing separator, also fails.
    /// </summary>
    private bool IsWithinLocalBasePath(string localPath)
    {
        string baseFullPath = Path.GetFullPath(_localBasePath);
        if (!Path.EndsInDirectorySeparator(baseFullPath))
            baseFullPath += Path.DirectorySeparatorChar;

        string fullPath = Path.GetFullPath(localPath);
        // The test ignores case, matching the case-insensitive Windows file system.
        return fullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true, meaning write, when the check is disabled or project.fdm does not exist.
    /// Otherwise it compares times: a file written at 10:00 UTC against a cloud UpdatedAt of 10:05
    /// gives true.
    /// </summary>
    private bool IsCloudProjectNewerThanMetadataFile(string localDirectoryPath, CloudProject cloudProject)
    {
        if (_appSettings.DisableMetadataTimestampCheck)
        {
            return true;
        }

        string metadataPath = Path.Combine(localDirectoryPath, "project.fdm");
        if (!File.Exists(metadataPath))
        {
            return true;
        }

        DateTime localMetadataTime = File.GetLastWriteTimeUtc(metadataPath);
        return cloudProject.UpdatedAt > localMetadataTime;
    }

    /// <summary>
    /// Runs only when project metadata is enabled and the project has an image URL. The download
    /// blocks the calling thread through GetAwaiter().GetResult(). Any failure, in the download or
    /// in the file write, is logged as a warning and never fails the scan.
    /// </summary>
    private void WriteProjectCoverArt(string localDirectoryPath, CloudProject cloudProject)
    {
        if (!_appSettings.EnableProjectMetadata)
        {
            return;
        }

        if (string.IsNullOrEmpty(cloudProject.ImageUrl))
        {
            return;
        }

        try
        {
            string localCoverArtPath = Path.Combine(localDirectoryPath, "cover.art");
            using var httpClient = new HttpClient();
            var imageBytes = httpClient.GetByteArrayAsync(cloudProject.ImageUrl).GetAwaiter().GetResult();
            File.WriteAllBytes(localCoverArtPath, imageBytes);
            // The file time is set to the cloud UpdatedAt, so the art carries the time of the
            // project version it came from rather than the time of the download.
            File.SetLastWriteTimeUtc(localCoverArtPath, cloudProject.UpdatedAt);
            ActivityLog.LogDebug("Downloaded cover art for "+ cloudProject.Title);
        }
        catch (Exception ex)
        {
            ActivityLog.LogWarning("Failed to write project cover art for "+ cloudProject.Title +": "+ ex.Message);
        }
    }
}
