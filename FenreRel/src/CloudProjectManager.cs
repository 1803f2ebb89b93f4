using System.Text.Json;

namespace FenreRel;

/// <summary>
/// Keeps the cloud's projects (the folders of the vault) cached in memory and in LiteDB, and maps
/// them to and from local folders.
/// </summary>
public class CloudProjectManager : CloudManager<CloudProject>
{
    private const string MetadataFileName = "project.fdm";
    private static readonly JsonSerializerOptions _metadataJsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly AppSettings _appSettings;
    private CloudFileManager? _cloudFileManager;

    /// <summary>
    /// The cache loads from the database at construction, as CloudFileManager's does.
    /// </summary>
    public CloudProjectManager(ApiClient vaultApiClient, AppSettings appSettings) : base(vaultApiClient)
    {
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));

        if (LoadFromDatabase())
            ActivityLog.LogDebug("Loaded persisted projects");
        else
            ActivityLog.LogDebug("No persisted projects found, starting fresh");
    }

    #region Abstract Member Implementation

    protected override string ItemTypeName => "project";
    protected override string CurrentCollectionName => "current_projects";
    protected override string PreviousCollectionName => "previous_projects";
    protected override string TrashCollectionName => "trash_projects";
    protected override string GetItemName(CloudProject item) => item.Title;

    /// <summary>
    /// "/" + Title for a root project, else the parent's full path + "/" + Title. A parent that is
    /// not cached counts as the root.
    /// </summary>
    public override string GetFullPath(CloudProject project)
    {
        if (string.IsNullOrEmpty(project.ParentId))
            return "/" + project.Title;

        var parent = FindById(project.ParentId);
        if (parent == null)
        {
            ActivityLog.LogDebug($"Warning: Parent ID {project.ParentId} not found for project {project.Title}");
            return "/" + project.Title;
        }

        return $"{GetFullPath(parent)}/{project.Title}";
    }

    #endregion

    #region Public Service Method Implementations

    public void SetFileManager(CloudFileManager fileManager)
    {
        _cloudFileManager = fileManager;
    }

    /// <summary>
    /// A project object that came in a file listing, as a CloudProject.
    /// </summary>
    public static CloudProject ConvertFromCloudFile(CloudFile file) => new()
    {
        Id = file.Id,
        Title = string.IsNullOrEmpty(file.Title) ? file.Name : file.Title,
        ParentId = file.ParentId,
        UpdatedAt = file.UpdatedAt,
        DeletedAt = file.DeletedAt,
        RenamedAt = file.RenamedAt
    };

    /// <summary>
    /// Refresh the cache with the latest cloud projects; cached data is served unless forced.
    /// </summary>
    public override async Task<List<CloudProject>> ListAsync(bool forceRefresh = false, string? parentId = null, CancellationToken cancellationToken = default)
    {
        lock (_itemsLock)
        {
            if (!forceRefresh && _cloudItems.Count > 0 && _latestScanTimestamp != DateTime.MinValue)
                return new List<CloudProject>(_cloudItems);
        }

        try
        {
            var response = await _vaultApiClient.ListProjectsAsync(parentId, cancellationToken);
            if (!response.IsSuccess)
            {
                ListErrorCount++;
                LastListErrorWasClientError = response.IsClientError;
                throw new Exception("List error: " + response.ErrorMessage);
            }

            lock (_itemsLock)
            {
                // The snapshot is taken on the full listing only, so it holds the state from
                // before this scan for the change scans.
                if (parentId == null)
                    _cloudItemsPrev = new List<CloudProject>(_cloudItems);

                foreach (var project in response.Data?.Projects ?? [])
                    AddOrUpdateNoLock(project);

                // Paths are filled after the merge, so a child listed before its parent still
                // resolves.
                RefreshFullPathsNoLock();
                _latestScanTimestamp = DateTime.UtcNow;
            }

            PersistToDatabase();
            return GetAll();
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error listing cloud projects: {ex.Message}");
            return new List<CloudProject>();
        }
    }

    /// <summary>
    /// The project whose FullPath is the cloud path of a local folder under the vault folder.
    /// </summary>
    public CloudProject? FindByPath(string localFolder)
    {
        var relativePath = ToCloudPath(localFolder);
        return string.IsNullOrEmpty(relativePath) || relativePath == "/" ? null : FindByCloudPath(relativePath);
    }

    /// <summary>
    /// The project that had the folder's name as a past title, within the same parent folder.
    /// </summary>
    public CloudProject? FindByOldPath(string localFolder)
    {
        var relativePath = ToCloudPath(localFolder);
        var title = Path.GetFileName(relativePath);
        if (string.IsNullOrEmpty(title))
            return null;
        var parentPath = Path.GetDirectoryName(relativePath)?.Replace('\\', '/') ?? "";

        lock (_itemsLock)
        {
            return _cloudItems.FirstOrDefault(p =>
                p.TitleHistory != null
                && p.TitleHistory.Any(h => h.Title.Equals(title, StringComparison.OrdinalIgnoreCase))
                && p.FullPath != null
                && Path.GetDirectoryName(p.FullPath)?.Replace('\\', '/').Equals(parentPath, StringComparison.OrdinalIgnoreCase) == true);
        }
    }

    /// <summary>
    /// The project that the folder's project.fdm names, or null without a readable file.
    /// </summary>
    public CloudProject? FindByMetadataFile(string folder)
    {
        var metadata = ReadMetadataFile(folder);
        return string.IsNullOrEmpty(metadata?.Id) ? null : FindById(metadata.Id);
    }

    /// <summary>
    /// Writes project.fdm with the project's metadata and gives it the project's UpdatedAt, so the
    /// metadata checks do not take it for a local edit.
    /// </summary>
    public void WriteProjectMetadataFile(string folder, CloudProject project)
    {
        if (!_appSettings.EnableProjectMetadata)
            return;

        try
        {
            var metadataPath = Path.Combine(folder, MetadataFileName);
            File.WriteAllText(metadataPath, JsonSerializer.Serialize(ProjectMetadata.FromCloudProject(project), _metadataJsonOptions));
            File.SetLastWriteTimeUtc(metadataPath, project.UpdatedAt);
            ActivityLog.LogDebug($"Wrote {MetadataFileName} for {project.Title}");
        }
        catch (Exception ex)
        {
            ActivityLog.LogWarning($"Failed to write {MetadataFileName} for {project.Title}: {ex.Message}");
        }
    }

    /// <summary>
    /// A folder whose project.fdm names a known project under another title was renamed locally:
    /// the cloud project takes the folder's name. True when renamed.
    /// </summary>
    public async Task<bool> TryRenameFromMetadataFileAsync(string folder, CancellationToken cancellationToken = default)
    {
        var project = FindByMetadataFile(folder);
        var newName = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
        if (project == null || string.IsNullOrEmpty(newName) || project.Title.Equals(newName, StringComparison.Ordinal))
            return false;

        ActivityLog.LogInfo($"Cloud: Project {project.Title} renamed locally to {newName}.");
        var response = await RenameAsync(project.Id, newName, cancellationToken);
        return response.IsSuccess;
    }

    /// <summary>
    /// Creates the cloud projects for the folder's path segments under the vault folder that do
    /// not exist yet, each under its parent. Returns the created ids, the folder's own last; null
    /// when a creation fails.
    /// </summary>
    public async Task<List<string>?> CreateByFilePath(string folder, CancellationToken cancellationToken = default)
    {
        var relativePath = ToCloudPath(folder);
        var segments = relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var createdIds = new List<string>();
        string? parentId = null;
        var currentPath = string.Empty;

        foreach (var segment in segments)
        {
            currentPath += "/" + segment;
            var existing = FindByCloudPath(currentPath);
            if (existing != null)
            {
                parentId = existing.Id;
                continue;
            }

            var response = await _vaultApiClient.CreateProjectAsync(segment, parentId, cancellationToken);
            if (!response.IsSuccess || response.Data == null)
            {
                ActivityLog.LogError($"Cloud: Project {segment} failed creation: {response.ErrorMessage}.");
                return null;
            }

            var project = response.Data;
            project.FullPath = currentPath;
            AddOrUpdate(project);
            ActivityLog.LogInfo($"Cloud: Project {currentPath} created.");
            createdIds.Add(project.Id);
            parentId = project.Id;
        }

        if (createdIds.Count > 0)
            PersistToDatabase();
        return createdIds;
    }

    /// <summary>
    /// Sends the folder's project.fdm to the cloud project; false without a file or on failure.
    /// </summary>
    public async Task<bool> UpdateProjectFromMetadataFileAsync(string folder, string projectId, CancellationToken cancellationToken = default)
    {
        var metadata = ReadMetadataFile(folder);
        if (metadata == null)
            return false;

        var project = new CloudProject { Id = projectId };
        metadata.ApplyToCloudProject(project);
        var response = await _vaultApiClient.UpdateProjectAsync(project, cancellationToken);
        if (!response.IsSuccess || response.Data == null)
        {
            ActivityLog.LogError($"Cloud: Project {project.Title} failed metadata update: {response.ErrorMessage}.");
            return false;
        }

        lock (_itemsLock)
        {
            AddOrUpdateNoLock(response.Data);
            RefreshFullPathsNoLock();
        }
        PersistToDatabase();
        ActivityLog.LogInfo($"Cloud: Project {response.Data.Title} metadata updated.");
        return true;
    }

    public override async Task<ApiResponse<bool>> RenameAsync(string projectId, string newName, CancellationToken cancellationToken = default)
    {
        var response = await _vaultApiClient.RenameProjectAsync(projectId, newName, cancellationToken);
        if (!response.IsSuccess)
        {
            ActivityLog.LogError($"Cloud: Project ID {projectId} failed renaming.");
            ActivityLog.LogDebug($"Failed to rename project (ID: {projectId}): {response.ErrorMessage}");
            return response;
        }

        ActivityLog.LogInfo($"Cloud: Project ID: {projectId} renamed to {newName}.");
        lock (_itemsLock)
        {
            var existing = _cloudItems.FirstOrDefault(p => p.Id.Equals(projectId, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Title = newName;
                RefreshFullPathsNoLock();
            }
        }

        // Paths of the files under the project follow its new title.
        if (_cloudFileManager != null)
        {
            foreach (var file in _cloudFileManager.GetAll())
                file.FullPath = _cloudFileManager.GetFullPath(file);
        }
        return response;
    }

    /// <summary>
    /// Moves a project to the cloud trash.
    /// </summary>
    public async Task<ApiResponse<bool>> DeleteByIdAsync(string projectId, CancellationToken cancellationToken = default)
    {
        var displayName = FindById(projectId)?.Title ?? projectId;
        var response = await _vaultApiClient.DeleteProjectAsync(projectId, cancellationToken);
        if (response.IsSuccess)
        {
            ActivityLog.LogInfo($"Cloud: Project {displayName} deleted.");
            Remove(projectId);
        }
        else
        {
            ActivityLog.LogError($"Cloud: Project {displayName} failed deletion.");
            ActivityLog.LogDebug($"Failed to delete project '{displayName}': {response.ErrorMessage}");
        }
        return response;
    }

    public override async Task<ApiResponse<bool>> RestoreByIdAsync(string projectId, CancellationToken cancellationToken = default)
    {
        var response = await _vaultApiClient.RestoreProjectAsync(projectId, cancellationToken);
        if (response.IsSuccess)
        {
            ActivityLog.LogInfo($"Cloud: Project {projectId} restored from trash.");
            lock (_itemsLock)
            {
                var existing = _cloudItems.FirstOrDefault(p => p.Id.Equals(projectId, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                    existing.DeletedAt = null;
            }
        }
        else
        {
            ActivityLog.LogError($"Cloud: Project {projectId} failed restoration.");
            ActivityLog.LogDebug($"Failed to restore project ID '{projectId}': {response.ErrorMessage}");
        }
        return response;
    }

    #endregion

    #region Project-Specific Private Methods

    /// <summary>
    /// The cloud path of a local folder: the part under the vault folder, with "/" separators.
    /// </summary>
    private static string ToCloudPath(string localFolder)
    {
        var vaultPath = AppInfo.VaultDocumentPath;
        var relativePath = localFolder.StartsWith(vaultPath, StringComparison.OrdinalIgnoreCase)
            ? localFolder.Substring(vaultPath.Length)
            : localFolder;
        relativePath = relativePath.Replace('\\', '/').TrimEnd('/');
        return relativePath.StartsWith('/') ? relativePath : "/" + relativePath;
    }

    private CloudProject? FindByCloudPath(string cloudPath)
    {
        lock (_itemsLock)
        {
            return _cloudItems.FirstOrDefault(p =>
                p.FullPath != null && p.FullPath.Equals(cloudPath, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Must be called while holding _itemsLock; GetFullPath takes the same lock again.
    /// </summary>
    private void RefreshFullPathsNoLock()
    {
        foreach (var project in _cloudItems)
            project.FullPath = GetFullPath(project);
    }

    private static ProjectMetadata? ReadMetadataFile(string folder)
    {
        try
        {
            var metadataPath = Path.Combine(folder, MetadataFileName);
            return File.Exists(metadataPath)
                ? JsonSerializer.Deserialize<ProjectMetadata>(File.ReadAllText(metadataPath), _metadataJsonOptions)
                : null;
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error reading {MetadataFileName} in {folder}: {ex.Message}");
            return null;
        }
    }

    #endregion
}
