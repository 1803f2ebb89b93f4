using System.IO;
using LiteDB;
using FenreRel.Models;

namespace FenreRel;

public class CloudFileManager : CloudManager<CloudFile>
{
    private CloudProjectManager _cloudProjectManager;
    private List<FailedItem> _failedItems = new();
    private UsageData _usageData = null;
    private readonly object _usageDataLock = new();

    /// <summary>
    /// The cache loads from the database at construction. The project manager is attached later
    /// with SetProjectManager, so until then paths resolve without parent folders.
    /// </summary>
    public CloudFileManager(ApiClient vaultApiClient) : base(vaultApiClient)
    {
        ActivityLog.LogDebug("Starting initialization");
        
        // Try to load cached data first
        if (LoadFromDatabase())
        {
            ActivityLog.LogDebug("Loaded persisted data");
        }
        else
        {
            ActivityLog.LogDebug("No persisted data found, starting fresh");
        }
        
        ActivityLog.LogDebug("Successfully initialized");
    }

    #region Abstract Member Implementation

    protected override string ItemTypeName => "file";
    protected override string CurrentCollectionName => "current_files";
    protected override string PreviousCollectionName => "previous_files";
    protected override string TrashCollectionName => "trash_files";
    protected override string GetItemName(CloudFile item) => item.Name;

    /// <summary>
    /// Gets the full path for a file by resolving its parent folder chain.
    /// Cloud files store the parent ID and the file name. The full local path
    /// is the parent project's local path combined with the file name.
    /// </summary>
    public override string GetFullPath(CloudFile file)
    {
        // A file with no parent is placed at the root, e.g. Name "a.txt" gives "/a.txt".
        if (string.IsNullOrEmpty(file.ParentId))
            return "/" + file.Name;

        var parentProject = _cloudProjectManager?.FindById(file.ParentId);
        if (parentProject == null)
        {
            // Parent not found - return just the name as fallback
            ActivityLog.LogDebug($"Warning: Parent ID {file.ParentId} not found for file {file.Name}");
            return "/" + file.Name;
        }

        // Use cloud project's GetFullPath to resolve the parent chain
        var parentLocalPath = _cloudProjectManager?.GetFullPath(parentProject) ?? "/" + parentProject.Title;
        return $"{parentLocalPath}/{file.Name}";
    }

    #endregion

    #region Public Property Implementations

    public int FailedItemCount
    {
        get
        {
            lock (_itemsLock)
            {
                return _failedItems.Count;
            }
        }
    }

    #endregion

    #region Public Service Method Implementations

    public void SetProjectManager(CloudProjectManager projectManager)
    {
        _cloudProjectManager = projectManager;
    }

    /// <summary>
    /// Add a failed item for later retry
    /// </summary>
    public void AddFailedItem(FailedItem item)
    {
        lock (_itemsLock)
        {
            _failedItems.Add(item);
        }
        ActivityLog.LogDebug($"Added failed item - {item.FileName} ({item.FailedAction})");
        
        // Persist after modification
        PersistFailedItems();
    }

    /// <summary>
    /// Add a failed cloud file to the collection
    /// </summary>
    public void AddFailedItem(CloudFile cloudFile, string localPath, FileSyncAction action, string errorMessage)
    {
        AddFailedItem(FailedItem.FromCloudFile(cloudFile, localPath, action, errorMessage));
    }

    /// <summary>
    /// Add a failed local file to the collection
    /// </summary>
    public void AddFailedItem(string localPath, FileSyncAction action, string errorMessage)
    {
        AddFailedItem(FailedItem.FromLocalFile(localPath, action, errorMessage));
    }

    /// <summary>
    /// Add a failed item that doesn't have a corresponding CloudFile (e.g., failed uploads)
    /// </summary>
    public void AddOrUpdateFailedItem(string localPath, FileSyncAction action, string errorMessage, CloudFile cloudFile = null, string parentId = null)
    {
        lock (_itemsLock)
        {
            // Check if this failed item already exists
            var existingFailure = _failedItems.FirstOrDefault(f => 
                f.LocalPath.Equals(localPath, StringComparison.OrdinalIgnoreCase) && 
                f.FailedAction == action);

            if (existingFailure != null)
            {
                // Increment retry count and update error message
                existingFailure.RetryCount++;
                existingFailure.LastRetryAt = DateTime.UtcNow;
                existingFailure.ErrorMessage = errorMessage;
                ActivityLog.LogDebug($"Updated retry count to {existingFailure.RetryCount} for {existingFailure.FileName} ({action})");
            }
            else
            {
                // Create new failure record
                var failedItem = cloudFile != null 
                    ? FailedItem.FromCloudFile(cloudFile, localPath, action, errorMessage)
                    : FailedItem.FromLocalFile(localPath, action, errorMessage);
                
                // Store parentId in CloudPath for later retry
                 if (cloudFile == null && !string.IsNullOrEmpty(parentId))
                {
                    failedItem.CloudPath = parentId;
                }
                
                _failedItems.Add(failedItem);
                ActivityLog.LogDebug($"Added new failed item - {failedItem.FileName} ({action})");
            }
        }
        
        // Persist after modification
        PersistFailedItems();
    }

    /// <summary>
    /// Add or update a cloud file, routing projects to the CloudProjectManager.
    /// </summary>
    public override void AddOrUpdate(CloudFile file)
    {
        // Project objects never enter the file cache. They are converted and handed to the project
        // manager, or dropped if none is set, so each project is held in only one place.
        if (file.ObjectType == "project")
        {
            // Route/skip project objects if our ListAsync() call has no parent filter (all). This prevents duplicate entries since we assume all projects are in our list.
            if (_cloudProjectManager != null)
            {
                var project = FenreRel.CloudProjectManager.ConvertFromCloudFile(file);
                _cloudProjectManager.AddOrUpdate(project);
            }
            else
            {
                ActivityLog.LogDebug($"Skipping project '{file.Title}' - no CloudProjectManager set");
            }
            return;
        }

        lock (_itemsLock)
        {
            // Remove existing item if present (by ID, exact match)
            _cloudItems.RemoveAll(f => f.Id.Equals(file.Id, StringComparison.OrdinalIgnoreCase));

            // Add updated version
            _cloudItems.Add(file);
        }
        ActivityLog.LogDebug($"Successfully added/updated '{file.Name}' in cache");
    }
    
    public override void ClearCache()
    {
        // Failed items are cleared in memory here but not persisted, so the stored records come
        // back on the next load unless something writes them again.
        base.ClearCache();
        
        lock (_itemsLock)
        {
            _failedItems.Clear();
        }
    }

    public void ClearFailedItems()
    {
        lock (_itemsLock)
        {
            _failedItems.Clear();
        }
        ActivityLog.LogDebug($"CloudFileManager.ClearFailedItems: Cleared all failed items");
        
        // Persist after modification
        PersistFailedItems();
    }

    /// <summary>
    /// Delete a file from the cloud by its UUID
    /// </summary>
    /// <param name="fileId">The UUID of the file to delete</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>API response with success status</returns>
    public async Task<ApiResponse<bool>> DeleteByIdAsync(string fileId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Get file info before deletion for logging
            var cloudFile = FindById(fileId);
            var displayName = cloudFile?.Name ?? fileId;

            var response = await _vaultApiClient.DeleteFileAsync(fileId, cancellationToken);
            
            if (response.IsSuccess)
            {
                ActivityLog.LogInfo($"Cloud: File {displayName} deleted.");

                // Remove from cache
                Remove(fileId);
                ActivityLog.LogDebug($"Successfully deleted file '{displayName}'");
            }
            else
            {
                ActivityLog.LogError($"Cloud: File {displayName} failed deletion.");
                ActivityLog.LogDebug($"Failed to delete file '{displayName}': {response.ErrorMessage}");
            }

            return response;
        }
        catch (Exception ex)
        {
            ActivityLog.LogError($"Cloud: File {fileId} failed deletion.");
            ActivityLog.LogDebug($"Error - {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Download a file from the cloud to a local path
    /// </summary>
    /// <param name="cloudFile">The cloud file to download</param>
    /// <param name="localFilePath">The local path to save the file to</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>API response with success status</returns>
    public async Task<ApiResponse<FileDownloadResult>> DownloadAsync(CloudFile cloudFile, string localFilePath, CancellationToken cancellationToken = default)
    {
        try
        {
            ActivityLog.LogDebug($"Starting download for '{cloudFile.Name}' (ID: {cloudFile.Id})");
            
            var response = await _vaultApiClient.DownloadFileAsync(cloudFile, localFilePath, cancellationToken);
            
            if (response.IsSuccess && response.Data != null)
            {
                ActivityLog.LogSuccess($"Downloaded: {cloudFile.Name} successfully.");
                ActivityLog.LogDebug($"Successfully downloaded '{cloudFile.Name}' (Size: {response.Data.Size} bytes)");
            }
            else
            {
                ActivityLog.LogError($"Downloaded: {cloudFile.Name} failed: {response.ErrorMessage}.");
                ActivityLog.LogDebug($"Failed to download '{cloudFile.Name}': {response.ErrorMessage}");
            }

            return response;
        }
        catch (Exception ex)
        {
            ActivityLog.LogError($"Cloud: {cloudFile.Name} failed: {ex.Message}.");
            ActivityLog.LogDebug($"Error - {ex.Message}");
            throw;
        }
    }


    /// <summary>
    /// Find a failed item by local path and action
    /// </summary>
    public FailedItem FindFailedItem(string localPath, FileSyncAction action)
    {
        lock (_itemsLock)
        {
            return _failedItems.FirstOrDefault(f => 
                f.LocalPath.Equals(localPath, StringComparison.OrdinalIgnoreCase) && 
                f.FailedAction == action);
        }
    }

    /// <summary>
    /// Find a file by name (exact match)
    /// </summary>
    public CloudFile FindByName(string fileName)
    {
        lock (_itemsLock)
        {
            return _cloudItems.FirstOrDefault(f => 
                f.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Find a file by local path (matches against cloud file's FullPath)
    /// </summary>
    /// <param name="filePath">The local file path to search for</param>
    /// <returns>The matching CloudFile or null if not found</returns>
    public CloudFile FindByPath(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return null;
        
        // Normalize the path to match cloud FullPath format
        var vaultPath = AppInfo.VaultDocumentPath;
        string relativePath = filePath;
        // The vault root prefix is removed only if it matches, ignoring case, and backslashes
        // become slashes to match the FullPath format. Example: vault root + "\Docs\a.txt" gives
        // "/Docs/a.txt" when the root has no trailing separator.
        if (filePath.StartsWith(vaultPath, StringComparison.OrdinalIgnoreCase))
        {
            relativePath = filePath.Substring(vaultPath.Length);
        }
        relativePath = relativePath.Replace('\\', '/');
        
        // Extract filename from path for efficient pre-filtering
        var fileName = Path.GetFileName(relativePath);
        // Paths that end in a separator have no file name and give null.
        if (string.IsNullOrEmpty(relativePath) || string.IsNullOrEmpty(fileName))
        {
            ActivityLog.LogDebug($"relative path or fileName is empty");
            return null;
        }
        
        lock (_itemsLock)
        {
            // First pass: pre-filter by filename (O(n) but fast name comparison only)
            // Then check full path only on name matches (typically small subset)
            return _cloudItems
                .Where(f => f.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault(f => 
                    f.FullPath != null && 
                    f.FullPath.Equals(relativePath, StringComparison.OrdinalIgnoreCase));
        }
    }

    public CloudFile FindByOldPath(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return null;
        
        // Use cloud-relative path (e.g., "/filename.txt")
        var vaultPath = AppInfo.VaultDocumentPath;
        string relativePath = filePath;
        if (filePath.StartsWith(vaultPath, StringComparison.OrdinalIgnoreCase))
        {
            relativePath = filePath.Substring(vaultPath.Length);
        }
        relativePath = relativePath.Replace('\\', '/');
        
        // Extract filename and parent folder path
        var fileName = Path.GetFileName(relativePath);
        // A file that has been renamed is found by any past name in NameHistory, provided its
        // current folder matches the folder of the path given. For "/a.txt" the parent is "/",
        // which has to equal the directory of the file's FullPath.
        var parentPath = Path.GetDirectoryName(relativePath)?.Replace('\\', '/') ?? "";
        
        if (string.IsNullOrEmpty(fileName))
            return null;
        
        lock (_itemsLock)
        {
            return _cloudItems.FirstOrDefault(f => 
            f.NameHistory != null 
            && f.NameHistory.Any(h => h.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase))
            && f.FullPath != null
            && Path.GetDirectoryName(f.FullPath)?.Replace('\\', '/').Equals(parentPath, StringComparison.OrdinalIgnoreCase) == true);
        }
    }

    /// <summary>
    /// Get all failed items
    /// </summary>
    public List<FailedItem> GetFailedItems()
    {
        lock (_itemsLock)
        {
            // This returns a copy of the list, so callers can enumerate it without holding the
            // lock. The FailedItem objects themselves are shared.
            return new List<FailedItem>(_failedItems);
        }
    }

    /// <summary>
    /// Get file checksum by cloud file ID
    /// </summary>
    public string GetChecksum(string fileId)
    {
        lock (_itemsLock)
        {
            var file = _cloudItems.FirstOrDefault(f => f.Id.Equals(fileId, StringComparison.OrdinalIgnoreCase));
            return file?.Checksum;
        }
    }

    /// <summary>
    /// Get the latest usage/storage information (cached data)
    /// Refreshes the cache with latest usage/storage data from the cloud (async)
    /// </summary>
    /// <param name="forceRefresh">Force refresh even if cached data exists</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Usage data, or null if unavailable</returns>
    public async Task<UsageData> GetUsageAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        // The lock is released before the network call, so two callers that miss the cache at once
        // may both fetch; whichever finishes last is the value kept.
        lock (_usageDataLock)
        {
            if (!forceRefresh && _usageData != null)
            {
                ActivityLog.LogDebug($"Returning cached usage data");
                return _usageData;
            }
        }
        
        try
        {
            ActivityLog.LogDebug($"Fetching usage data from cloud...");
            var response = await _vaultApiClient.GetUsageAsync(cancellationToken);
            
            if (response.IsSuccess && response.Data != null)
            {
                lock (_usageDataLock)
                {
                    _usageData = response.Data;
                }
                ActivityLog.LogDebug($"Successfully retrieved usage data (Total: {response.Data.Storage?.Total ?? 0} bytes)");
                return response.Data;
            }
            else
            {
                // Failed or failing fetches return null and leave any earlier cached usage in
                // place.
                ActivityLog.LogDebug($"Failed to get usage data: {response.ErrorMessage}");
                return null;
            }
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error getting usage data: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Get the cached usage/storage information synchronously (non-blocking)
    /// </summary>
    /// <returns>Cached usage data, or null if not yet fetched</returns>
    public UsageData GetUsageData()
    {
        lock (_usageDataLock)
        {
            return _usageData;
        }
    }

    /// <summary>
    /// Increment the retry count for a specific failed item and update its LastRetryAt timestamp
    /// </summary>
    public void IncrementRetryCount(Guid itemId)
    {
        lock (_itemsLock)
        {
            // An unknown ID changes nothing, but the failed items are still rewritten to disk.
            var item = _failedItems.FirstOrDefault(f => f.Id == itemId);
            if (item != null)
            {
                item.RetryCount++;
                item.LastRetryAt = DateTime.UtcNow;
            }
        }
        
        // Persist after modification
        PersistFailedItems();
    }

    /// <summary>
    /// Invalidate cached cloud files
    /// </summary>
    public override void InvalidateCache()
    {
        base.InvalidateCache();
        // Invalidating files also invalidates projects, because file paths are built from the
        // project chain.
        _cloudProjectManager?.InvalidateCache();
        ActivityLog.LogDebug($"CloudFileManager.InvalidateCache: Successful");
    }

    /// <summary>
    /// Check if a local file has been modified compared to a cloud file by comparing checksums
    /// </summary>
    /// <param name="localFilePath">Local path to the file</param>
    /// <param name="cloudFile">The cloud file to compare against</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if file has been modified, false if identical, null if unable to determine</returns>
    public static async Task<bool?> IsModifiedAsync(string localFilePath, CloudFile cloudFile, CancellationToken cancellationToken = default)
    {
        if (cloudFile == null)
        {
            ActivityLog.LogDebug($"CloudFile is null - cannot verify modification");
            return null;
        }

        if (string.IsNullOrEmpty(cloudFile.Checksum))
        {
            ActivityLog.LogDebug($"Cloud file '{cloudFile.Name}' has no checksum - cannot verify modification");
            return null;
        }

        var localChecksum = await LocalFileManager.CalculateChecksumAsync(localFilePath, cancellationToken);
        // An empty or null local checksum gives null, meaning unknown, never "modified". The
        // checksum comparison ignores case, so hex strings match in either case.
        if (string.IsNullOrEmpty(localChecksum))
        {
            ActivityLog.LogDebug($"Failed to calculate checksum for local file: {localFilePath}");
            return null;
        }

        var isModified = !localChecksum.Equals(cloudFile.Checksum, StringComparison.OrdinalIgnoreCase);
        
        ActivityLog.LogDebug($"File modification check: {Path.GetFileName(localFilePath)} - " +
            $"Local: {localChecksum}, Cloud: {cloudFile.Checksum}, Modified: {isModified}");
        
        return isModified;
    }
    
    /// <summary>
    /// Refresh the cache with latest cloud files
    /// </summary>
    public override async Task<List<CloudFile>> ListAsync(bool forceRefresh = false, string parentId = null, CancellationToken cancellationToken = default)
    {
        // Return cached data if available and not forcing refresh
        lock (_itemsLock)
        {
            // The cache is served only when it holds items and a scan has completed. An empty
            // cache or a never-scanned one (timestamp still MinValue) always goes to the cloud,
            // even without forceRefresh.
            if (!forceRefresh && _cloudItems.Count > 0 && _latestScanTimestamp != DateTime.MinValue)
            {
                return new List<CloudFile>(_cloudItems);
            }
        }
        
        try
        {
            var response = await _vaultApiClient.ListFilesAsync(parentId, cancellationToken);
            if (!response.IsSuccess)
            {
                ListErrorCount++;
                LastListErrorWasClientError = response.IsClientError;
                // The error counters are set before the throw. The catch below swallows the
                // exception, so callers see an empty list, and the counters are the only record of
                // the failure.
                throw new Exception("List error: " + response.ErrorMessage);
            }
            
            // Update cache with merged list containing proper paths
            lock (_itemsLock)
            {
                // The snapshot of the previous list is taken before merging, on the full listing
                // only, so _cloudItemsPrev holds the state from before this scan and can be
                // compared with the new one.
                if (parentId == null)
                    _cloudItemsPrev = new List<CloudFile>(_cloudItems);
                
                // Listed files are merged into the cache, never replacing it, so files absent from
                // this response stay cached. A call with a parentId therefore adds that folder's
                // files without dropping the others.
                if (response.Data != null && response.Data.Files.Count > 0)
                {
                    foreach (var file in response.Data.Files)
                    {
                        // Project objects are routed to the project manager, as AddOrUpdate does,
                        // and never enter the file cache.
                        if (file.ObjectType == "project")
                        {
                            AddOrUpdate(file);
                            continue;
                        }
                        // FullPath is filled in before the file enters the cache because
                        // FindByPath and FindByOldPath match against it. Until SetProjectManager
                        // has been called, GetFullPath returns only "/" plus the name.
                        file.FullPath = GetFullPath(file);
                        AddOrUpdateNoLock(file);
                    }
                }
                _latestScanTimestamp = DateTime.UtcNow;
            }
            
            PersistToDatabase();
                      
            // The copy is taken under the lock after PersistToDatabase has finished.
            return GetAll();
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error listing cloud files: {ex.Message}");
            // Any failure, including the list error thrown above, gives an empty list and never an
            // exception.
            return new List<CloudFile>();
        }
    }
    
    /// <summary>
    /// Fetch all files from the cloud trash
    /// </summary>
    /// <returns>List of CloudFile objects from the trash</returns>
    public async Task<List<CloudFile>> ListTrashAsync()
    {
        var response = await _vaultApiClient.ListTrashAsync();
        
        if (response.IsSuccess && response.Data != null)
        {
            return response.Data.Items
                .Where(t => t.Target is CloudFile)
                .Select(t => (CloudFile)t.Target)
                .ToList();
        }
        
        return new List<CloudFile>();
    }

    /// <summary>
    /// Load all cloud files from LiteDB if available
    /// </summary>
    public bool LoadFromDatabase()
    {
        try
        {
            // A missing database file means a fresh start; the constructor only logs the result.
            if (!File.Exists(DatabasePath))
            {
                ActivityLog.LogDebug($"CloudFileManager.LoadFromDatabase: Database file not found");
                return false;
            }

            using var db = new LiteDatabase(DatabasePath);
            lock (_itemsLock)
            {
                // Load files
                try
                {
                    // Each collection is loaded on its own. A collection that can't be read with
                    // the current model is emptied on disk and in memory, and the others still
                    // load.
                    _cloudItems = db.GetCollection<CloudFile>(CurrentCollectionName).FindAll().ToList();
                }
                catch (Exception migrationEx)
                {
                    ActivityLog.LogDebug($"Schema migration: clearing {CurrentCollectionName} due to: {migrationEx.Message}");
                    db.GetCollection<CloudFile>(CurrentCollectionName).DeleteAll();
                    _cloudItems = new List<CloudFile>();
                }

                try
                {
                    _cloudItemsPrev = db.GetCollection<CloudFile>(PreviousCollectionName).FindAll().ToList();
                }
                catch (Exception migrationEx)
                {
                    ActivityLog.LogDebug($"Schema migration: clearing {PreviousCollectionName} due to: {migrationEx.Message}");
                    db.GetCollection<CloudFile>(PreviousCollectionName).DeleteAll();
                    _cloudItemsPrev = new List<CloudFile>();
                }

                try
                {
                    _cloudTrash = db.GetCollection<CloudFile>(TrashCollectionName).FindAll().ToList();
                }
                catch (Exception migrationEx)
                {
                    ActivityLog.LogDebug($"Schema migration: clearing {TrashCollectionName} due to: {migrationEx.Message}");
                    db.GetCollection<CloudFile>(TrashCollectionName).DeleteAll();
                    _cloudTrash = new List<CloudFile>();
                }
                
                // Load failed items
                try
                {
                    _failedItems = db.GetCollection<FailedItem>("failed_items").FindAll().ToList();
                }
                catch (Exception migrationEx)
                {
                    ActivityLog.LogDebug($"Schema migration: clearing failed_items due to: {migrationEx.Message}");
                    db.GetCollection<FailedItem>("failed_items").DeleteAll();
                    _failedItems = new List<FailedItem>();
                }
            }
            ActivityLog.LogDebug($"Loaded {_cloudItems.Count} files, {_cloudItemsPrev.Count} previous, {_cloudTrash.Count} trash, {_failedItems.Count} retry items");
            return true;
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"LoadFromDatabase error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Remove a failed item by its ID
    /// </summary>
    public bool RemoveFailedItem(Guid itemId)
    {
        bool removed;
        FailedItem itemToRemove = null;
        lock (_itemsLock)
        {
            itemToRemove = _failedItems.FirstOrDefault(f => f.Id == itemId);
            // Remove is evaluated only when a match was found. The database is rewritten only when
            // something was actually removed.
            removed = itemToRemove != null && _failedItems.Remove(itemToRemove);
        }
        
        if (removed)
        {
            ActivityLog.LogDebug($"Removed retry item {itemId}");
            PersistFailedItems();
        }
        
        return removed;
    }

    /// <summary>
    /// Remove a failed item by local path and action
    /// </summary>
    public bool RemoveFailedItem(string localPath, FileSyncAction action)
    {
        bool removed;
        string fileName = null;
        lock (_itemsLock)
        {
            var item = _failedItems.FirstOrDefault(f => 
                f.LocalPath.Equals(localPath, StringComparison.OrdinalIgnoreCase) && 
                f.FailedAction == action);
            
            if (item != null)
            {
                fileName = item.FileName;
                removed = _failedItems.Remove(item);
            }
            else
            {
                removed = false;
            }
        }

        if (removed)
        {
            ActivityLog.LogDebug($"Removed retry item {fileName} ({action})");
            
            // Persist after modification
            PersistFailedItems();
        }
        
        return removed;
    }

    /// <summary>
    /// Rename a file in the cloud by its UUID
    /// </summary>
    /// <param name="fileId">The UUID of the file to rename</param>
    /// <param name="newName">The new name for the file</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>API response with success status</returns>
    public override async Task<ApiResponse<bool>> RenameAsync(string fileId, string newName, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _vaultApiClient.RenameFileAsync(fileId, newName, cancellationToken);
            
            if (response.IsSuccess)
            {
                ActivityLog.LogDebug($"Successfully renamed file in cloud (ID: {fileId}) to '{newName}'");
                ActivityLog.LogInfo($"Cloud: File ID: {fileId} renamed to {newName}.");
                
                // Update local cache
                lock (_itemsLock)
                {
                    // The cache is updated by hand after a successful rename; FullPath is left
                    // unchanged until the next listing recomputes it.
                    var existingFile = _cloudItems.FirstOrDefault(f => f.Id.Equals(fileId, StringComparison.OrdinalIgnoreCase));
                    if (existingFile != null)
                    {
                        existingFile.Name = newName;
                        existingFile.UpdatedAt = DateTime.UtcNow;
                    }
                }
            }
            else
            {
                ActivityLog.LogDebug($"Failed to rename file in cloud (ID: {fileId}): {response.ErrorMessage}");
                ActivityLog.LogError($"Cloud: File ID {fileId} failed renaming.");
            }

            return response;
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error renaming file in cloud (ID: {fileId}): {ex.Message}");
            ActivityLog.LogError($"Cloud: File ID {fileId} failed renaming.");
            throw;
        }
    }

    /// <summary>
    /// Restore a file from cloud trash
    /// </summary>
    public override async Task<ApiResponse<bool>> RestoreByIdAsync(string fileId, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _vaultApiClient.RestoreFileAsync(fileId, cancellationToken);
            
            if (response.IsSuccess)
            {
                ActivityLog.LogInfo($"Cloud: File {fileId} restored from trash.");
                
                // Update local cache
                lock (_itemsLock)
                {
                    // A restored file is only marked as not deleted if it is still in the current
                    // cache. The trash list is not changed here.
                    var existingFile = _cloudItems.FirstOrDefault(f => f.Id.Equals(fileId, StringComparison.OrdinalIgnoreCase));
                    if (existingFile != null)
                    {
                        existingFile.DeletedAt = null;
                        existingFile.UpdatedAt = DateTime.UtcNow;
                    }
                }

                ActivityLog.LogDebug($"Successfully restored file ID '{fileId}'");
            }
            else
            {
                ActivityLog.LogError($"Cloud: File {fileId} failed restoration.");
                ActivityLog.LogDebug($"Failed to restore file ID '{fileId}': {response.ErrorMessage}");
            }

            return response;
        }
        catch (Exception ex)
        {
            ActivityLog.LogError($"Cloud: File {fileId} failed restoration.");
            ActivityLog.LogDebug($"Error - {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Update cached cloud files from external source
    /// </summary>
    public override void UpdateCache(List<CloudFile> files)
    {
        lock (_itemsLock)
        {
            // The whole cache is replaced, not merged, and _cloudItemsPrev is not touched. The
            // list is copied, so later changes to the caller's list don't reach the cache.
            _cloudItems = new List<CloudFile>(files);
            _latestScanTimestamp = DateTime.UtcNow;
        }
        ActivityLog.LogDebug($"Cloud files cache updated with {files.Count} files");
    }

    /// <summary>
    /// Upload a new file to the cloud (creates a new cloud file)
    /// </summary>
    /// <param name="localFilePath">The local path of the file to upload</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>API response with the uploaded file information</returns>
    public async Task<ApiResponse<FileUploadResult>> UploadAsync(string localFilePath, string parentId, CancellationToken cancellationToken = default)
    {
        var fileName = Path.GetFileName(localFilePath);

        // Check if this is a retry and if max retries reached
        var existingFailure = FindFailedItem(localFilePath, FileSyncAction.Upload);
        // Uploads are refused once a path has failed 5 or more times. The record is cleared only
        // by a later successful upload, RemoveFailedItem or ClearFailedItems.
        if (existingFailure != null && existingFailure.RetryCount >= 5)
        {
            ActivityLog.LogDebug($"Skipping upload for '{fileName}' - max retries ({existingFailure.RetryCount}) exceeded");
            return ApiResponse<FileUploadResult>.Error($"Upload skipped: max retries exceeded ({existingFailure.RetryCount} attempts)");
        }

        try
        {
            ActivityLog.LogDebug($"Uploading file '{fileName}' to cloud (parentId: {parentId ?? "root"})...");
            var response = await _vaultApiClient.UploadFileAsync(localFilePath, parentId, cancellationToken);
            
            if (response.IsSuccess && response.Data != null)
            {
                ActivityLog.LogDebug($"Successfully uploaded file '{fileName}' to cloud (Path: {response.Data.RemotePath}, Size: {response.Data.Size} bytes)");
                ActivityLog.LogInfo($"Cloud: File: {fileName} uploaded.");
                
                // Remove any previous failed upload records for this file
                RemoveFailedItem(localFilePath, FileSyncAction.Upload);
                
                // Refresh file caches to reflect the update
                await ListAsync(forceRefresh: true, cancellationToken: cancellationToken);
                if (!string.IsNullOrEmpty(parentId))
                    await ListAsync(forceRefresh: true, parentId, cancellationToken);
            }
            else
            {
                ActivityLog.LogDebug($"Failed to upload file '{fileName}' to cloud: {response.ErrorMessage}");
                ActivityLog.LogError($"Cloud: File: {fileName} failed uploading.");
                // Track this as a failed upload
                AddOrUpdateFailedItem(localFilePath, FileSyncAction.Upload, response.ErrorMessage ?? "Upload failed", parentId: parentId);
            }

            return response;
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error uploading file to cloud: {ex.Message}");
            ActivityLog.LogError($"Cloud: File: {fileName} failed uploading.");
            // Track this as a failed upload
            AddOrUpdateFailedItem(localFilePath, FileSyncAction.Upload, ex.Message, parentId: parentId);
            throw;
        }
    }

    /// <summary>
    /// Overload to take a cloudFile came from a local list.
    /// Identify the file parent project and pass ParentID to the original upload method.
    /// </summary>
    public async Task<ApiResponse<FileUploadResult>> UploadAsync(CloudFile cloudFile, string localFilePath, CancellationToken cancellationToken = default)
    {
        var fileName = Path.GetFileName(localFilePath);
        string parentId = null;

        // Check if this is a retry and if max retries reached
        var existingFailure = FindFailedItem(localFilePath, FileSyncAction.Upload);
        if (existingFailure != null && existingFailure.RetryCount >= 5)
        {
            ActivityLog.LogDebug($"Skipping upload for '{fileName}' - max retries ({existingFailure.RetryCount}) exceeded");
            return ApiResponse<FileUploadResult>.Error($"Upload skipped: max retries exceeded ({existingFailure.RetryCount} attempts)");
        }

        try
        {
            ActivityLog.LogDebug($"Uploading file '{fileName}' to cloud...");
            
            ApiResponse<FileUploadResult> response;
            // With a known cloud file the existing cloud entry is replaced by ID; without one, a
            // new file is created under the resolved project.
            if (cloudFile != null)
            {
                ActivityLog.LogDebug($"UploadAsync '{localFilePath}' replace cloud ID {cloudFile.Id}");
                response = await _vaultApiClient.UploadReplaceFileAsync(localFilePath, cloudFile.Id, null, cancellationToken);
            } 
            else
            {
                var parentPath = Path.GetDirectoryName(localFilePath);
                // The parent project is found first by folder path and then through a metadata
                // file in that folder. If neither matches, or the path has no directory part, the
                // file is uploaded with a null parent.
                var project = string.IsNullOrEmpty(parentPath) ? null : _cloudProjectManager?.FindByPath(parentPath);
                if (project == null && !string.IsNullOrEmpty(parentPath))
                    project = _cloudProjectManager?.FindByMetadataFile(parentPath);
                parentId = project?.Id;
                ActivityLog.LogDebug($"UploadAsync '{localFilePath}' to {project?.Title}");
                
                response = project != null 
                    ? await _vaultApiClient.UploadFileAsync(localFilePath, project.Id, cancellationToken)
                    : await _vaultApiClient.UploadFileAsync(localFilePath, null, cancellationToken);
            }
            
            if (response.IsSuccess && response.Data != null)
            {
                ActivityLog.LogDebug($"Successfully uploaded file '{fileName}' to cloud (Path: {response.Data.RemotePath}, Size: {response.Data.Size} bytes)");
                ActivityLog.LogInfo($"Cloud: File: {fileName} uploaded.");
                
                // Remove any previous failed upload records for this file
                RemoveFailedItem(localFilePath, FileSyncAction.Upload);
                
                // Refresh file caches to reflect the update
                await ListAsync(forceRefresh: true, cancellationToken: cancellationToken);
                // When a cloud file was replaced, parentId stays null, so the cloud file's own
                // parent is used for the folder refresh.
                var effectiveParentId = parentId ?? cloudFile?.ParentId;
                if (!string.IsNullOrEmpty(effectiveParentId))
                    await ListAsync(forceRefresh: true, effectiveParentId, cancellationToken);
            }
            else
            {
                ActivityLog.LogDebug($"Failed to upload file '{fileName}' to cloud: {response.ErrorMessage}");
                ActivityLog.LogError($"Cloud: File: {fileName} failed uploading.");
                // Track this as a failed upload, pass cloudFile and parentId for retry
                AddOrUpdateFailedItem(localFilePath, FileSyncAction.Upload, response.ErrorMessage ?? "Upload failed", cloudFile, parentId);
            }

            return response;
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error uploading file to cloud: {ex.Message}");
            ActivityLog.LogError($"Cloud: File: {fileName} failed uploading.");
            // Track this as a failed upload, pass cloudFile and parentId for retry
            AddOrUpdateFailedItem(localFilePath, FileSyncAction.Upload, ex.Message, cloudFile, parentId);
            throw;
        }
    }

    /// <summary>
    /// Verify if a file matches a cloud file by comparing checksums
    /// </summary>
    /// <param name="localFilePath">Local path to the file</param>
    /// <param name="cloudFile">The cloud file to verify against</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if checksums match, false if they don't match, null if unable to determine</returns>
    public static async Task<bool?> VerifyLocalChecksumAsync(string localFilePath, CloudFile cloudFile, CancellationToken cancellationToken = default)
    {
        if (cloudFile == null)
        {
            ActivityLog.LogDebug($"CloudFile is null - cannot verify checksum");
            return null;
        }

        if (string.IsNullOrEmpty(cloudFile.Checksum))
        {
            ActivityLog.LogDebug($"Cloud file '{cloudFile.Name}' has no checksum - cannot verify");
            return null;
        }

        var localChecksum = await LocalFileManager.CalculateChecksumAsync(localFilePath, cancellationToken);
        // Unlike IsModifiedAsync, only null is treated as a failed checksum. An empty string is
        // compared and counts as a mismatch.
        if (localChecksum == null)
        {
            ActivityLog.LogDebug($"Failed to calculate checksum for local file: {localFilePath}");
            return null;
        }

        var isMatch = localChecksum.Equals(cloudFile.Checksum, StringComparison.OrdinalIgnoreCase);
        
        if (isMatch)
        {
            ActivityLog.LogDebug($"Checksum verification passed for: {Path.GetFileName(localFilePath)} ({localChecksum})");
        }
        else
        {
            ActivityLog.LogDebug($"Checksum verification FAILED for: {Path.GetFileName(localFilePath)} - " +
                $"Local: {localChecksum}, Cloud: {cloudFile.Checksum}");
        }
        
        return isMatch;
    }

    #endregion

    #region File-Specific Protected Methods

    /// <summary>
    /// Persist failed items to LiteDB (replaces the stored collection)
    /// </summary>
    private void PersistFailedItems()
    {
        try
        {
            // The database is opened before _itemsLock is taken, so a slow open never holds up
            // readers of the in-memory lists.
            using var db = new LiteDatabase(DatabasePath);

            var failedCol = db.GetCollection<FailedItem>("failed_items");
            // The whole failed_items collection is wiped and rewritten on every change, unlike
            // PersistToDatabase, which deletes only stale rows. An empty list therefore leaves the
            // collection empty.
            failedCol.DeleteAll();

            lock (_itemsLock)
            {
                // InsertBulk is skipped for an empty list; the batch size of 5000 only splits
                // large lists into several inserts.
                if (_failedItems.Count > 0)
                    failedCol.InsertBulk(_failedItems, 5000);
            }

            // The count is read outside the lock and may already differ from what was written.
            ActivityLog.LogDebug($"Saved {_failedItems.Count} failed items");
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error - {ex.Message}");
        }
    }

    /// <summary>
    /// Persist current, previous, trash, and failed items to LiteDB.
    /// Upserts by ID: deletes only removed items, then upserts all items.
    /// No collection swap — items stay put in their original collections.
    /// </summary>
    public override void PersistToDatabase()
    {
        try
        {
            using var db = new LiteDatabase(DatabasePath);
            // All four collections are written under one lock, so they hold a single consistent
            // snapshot of the in-memory lists.
            lock (_itemsLock)
            {
                var currentCol = db.GetCollection<CloudFile>(CurrentCollectionName);
                var prevCol = db.GetCollection<CloudFile>(PreviousCollectionName);
                var trashCol = db.GetCollection<CloudFile>(TrashCollectionName);
                var failedCol = db.GetCollection<FailedItem>("failed_items");

                UpsertCloudFiles(currentCol, _cloudItems);
                UpsertCloudFiles(prevCol, _cloudItemsPrev);
                UpsertCloudFiles(trashCol, _cloudTrash);
                UpsertFailedItems(failedCol, _failedItems);
            }
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error - {ex.Message}");
            ActivityLog.LogError($"Cloud: Failed to persist cloud files to database - {ex.Message}");
        }
    }

    /// <summary>
    /// Upsert CloudFile items into a collection by ID.
    /// Deletes items no longer present, then upserts all current items.
    /// </summary>
    private static void UpsertCloudFiles(ILiteCollection<CloudFile> collection, List<CloudFile> files)
    {
        // Existing IDs are read before any write so that only rows missing from the in-memory list
        // are deleted; rows still present are overwritten in place by the upsert loop below. IDs
        // compare case-insensitively, so "ABC" and "abc" count as the same file and are never
        // deleted as stale.
        var existingIds = collection.FindAll().Select(f => f.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var currentIds = files.Select(f => f.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var removedIds = existingIds.Except(currentIds, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var removedId in removedIds)
        {
            collection.Delete(removedId);
        }

        foreach (var file in files)
        {
            collection.Upsert(file);
        }
    }

    /// <summary>
    /// Upsert FailedItem items into a collection by ID.
    /// Deletes items no longer present, then upserts all current items.
    /// </summary>
    private static void UpsertFailedItems(ILiteCollection<FailedItem> collection, List<FailedItem> items)
    {
        // Same two-phase sync as UpsertCloudFiles, but FailedItem IDs are Guids, so plain equality
        // is used and no string comparer is needed.
        var existingIds = collection.FindAll().Select(i => i.Id).ToHashSet();
        var currentIds = items.Select(i => i.Id).ToHashSet();

        var removedIds = existingIds.Except(currentIds).ToList();
        foreach (var removedId in removedIds)
        {
            collection.Delete(removedId);
        }

        foreach (var item in items)
        {
            collection.Upsert(item);
        }
    }

    #endregion
}
