using System.Diagnostics;
using System.Net.Http;
using FenreRel.Models;

namespace FenreRel;

/// <summary>
/// Manages file synchronization by coordinating file watching, event processing, and cloud scanning.
/// </summary>
public class SyncController
{
    private readonly FileWatcher _fileWatcher;
    private readonly FileSystemScanner _fileSystemScanner;
    private readonly CloudScanner _cloudScanner;
    private readonly FileEventProcessor _eventProcessor;
    private readonly CloudFileManager _cloudFileManager;
    private readonly CloudProjectManager _cloudProjectManager;
    private readonly LocalFileManager _localFileManager;
    private Timer? _cloudScanTimer;
    private Timer? _connectivityCheckTimer;
    private bool _isPausedDueToNetwork = false;
    private bool _deleteCloudCopy = false;
    private bool _biDirectionalSync = false;
    /// <summary>
    /// KeepNewest is used only until the constructor overwrites it from AppSettings.
    /// </summary>
    private ConflictResolutionStrategy _conflictResolutionStrategy = ConflictResolutionStrategy.KeepNewest;
    private int _conflictsResolvedInCurrentScan = 0;
    private CancellationTokenSource _shutdownCts = new();

    // Cached counts for UI display (updated during scans)
    private int _totalLocalFiles;
    private int _totalLocalDirectories;
    private int _totalCloudFiles;
    private int _totalCloudProjects;

    public event EventHandler<ScanPhaseChangedEventArgs>? ScanPhaseChanged;
    public event EventHandler<ScanProgressEventArgs>? ScanProgressChanged;
    public event EventHandler<FileWatcherErrorEventArgs>? FileWatcherError;
    public event EventHandler<ConflictResolvedEventArgs>? ConflictResolved;
    public event EventHandler<NetworkConnectivityChangedEventArgs>? NetworkConnectivityChanged;
    private bool _isNetworkAvailable = true;
    const int StartupMaxRetries = 3;
    const int StartupRetryDelayMs = 60000; // 1 minute

    /// <summary>
    /// Initializes a new instance of the <see cref="SyncController"/> class.
    /// </summary>
    /// <param name="vaultApiClient">The API client for vault communication.</param>
    /// <param name="appSettings">Application settings.</param>
    public SyncController(ApiClient vaultApiClient, AppSettings appSettings) : this(vaultApiClient, appSettings, 1)
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="SyncController"/> class with configurable processing rate.
    /// </summary>
    /// <param name="vaultApiClient">The API client for vault communication.</param>
    /// <param name="appSettings">Application settings.</param>
    /// <param name="maxEventsPerSecond">Maximum events to process per second (default: 1).</param>
    public SyncController(ApiClient vaultApiClient, AppSettings appSettings, int maxEventsPerSecond)
    {
        ArgumentNullException.ThrowIfNull(vaultApiClient, nameof(vaultApiClient));
        ArgumentNullException.ThrowIfNull(appSettings, nameof(appSettings));

        // Store settings values from AppSettings
        _biDirectionalSync = appSettings.BiDirectionalSync;
        _deleteCloudCopy = appSettings.DeleteServerCopy;
        _conflictResolutionStrategy = appSettings.ConflictResolution;
        NetConnectionHelper.CheckUrl = appSettings.ConnectivityCheckUrl;

        // Create managers
        _cloudFileManager = new CloudFileManager(vaultApiClient);
        _cloudProjectManager = new CloudProjectManager(vaultApiClient, appSettings);
        // The two managers point to each other, so both must exist before either link is set.
        _cloudFileManager.SetProjectManager(_cloudProjectManager);
        _cloudProjectManager.SetFileManager(_cloudFileManager);
        _localFileManager = new LocalFileManager(AppInfo.VaultDocumentPath);

        // Create event processor
        _eventProcessor = new FileEventProcessor(_cloudFileManager, _cloudProjectManager, _localFileManager, appSettings, maxEventsPerSecond);

        // Create file watcher
        _fileWatcher = new FileWatcher(AppInfo.VaultDocumentPath, _eventProcessor, _cloudProjectManager, appSettings);
        _fileWatcher.Error += OnFileWatcherError;

        // Wire up local file manager to file watcher for directory/file tracking
        _fileWatcher.IsKnownDirectory = _localFileManager.IsKnownDirectory;
        _fileWatcher.RemoveDirectoryFromCache = path => _localFileManager.RemoveDirectoryFromCache(path);
        _fileWatcher.AddDirectoryToCache = _localFileManager.AddDirectoryToCache;
        _fileWatcher.AddFileToCache = _localFileManager.AddFileToCache;
        _fileWatcher.RemoveFileFromCache = path => _localFileManager.RemoveFileFromCache(path);
        
        // Create file system scanner
        _fileSystemScanner = new FileSystemScanner(AppInfo.VaultDocumentPath, _eventProcessor, _cloudFileManager, _cloudProjectManager, _localFileManager, appSettings, () => ConflictResolution);

        // Create cloud scanner
        // CloudScanner handles both adding new files AND updating local file modification times for existing files
        _cloudScanner = new CloudScanner(_cloudFileManager, _cloudProjectManager, _localFileManager, _eventProcessor, AppInfo.VaultDocumentPath, appSettings, () => ConflictResolution);

        // Subscribe to conflict resolution events
        _cloudScanner.ConflictResolved += OnScannerConflictResolved;
        _fileSystemScanner.ConflictResolved += OnScannerConflictResolved;

        // Subscribe to network errors from all components
        _cloudScanner.NetworkError += OnNetworkError;
        _fileSystemScanner.NetworkError += OnNetworkError;
        _eventProcessor.NetworkError += OnNetworkError;

        ActivityLog.LogDebug("SyncController initialized (not started)");
        ActivityLog.LogDebug($"Connected to {ApiClient.CurrentEnvironmentConfig.BaseUrl}");
    }

    /// <summary>
    /// Gets or sets whether bidirectional synchronization is enabled.
    /// </summary>
    public bool BiDirectionalSync
    {
        get => _biDirectionalSync;
        // The setter pushes the value to the watcher and both scanners. The constructor only sets
        // the field, so the components take their initial value from appSettings and from the
        // Start arguments.
        set
        {
            _biDirectionalSync = value;
            _fileWatcher.BiDirectionalSync = value;
            _cloudScanner.BiDirectionalSync = value;
            _fileSystemScanner.BiDirectionalSync = value;
        }
    }

    /// <summary>
    /// Gets or sets whether to delete cloud copies when deleting local files.
    /// </summary>
    public bool DeleteCloudCopy
    {
        get => _deleteCloudCopy;
        set
        {
            _deleteCloudCopy = value;
            _fileWatcher.DeleteCloudCopy = value;
            _cloudScanner.DeleteCloudCopy = value;
            _fileSystemScanner.DeleteCloudCopy = value;
        }
    }

    /// <summary>
    /// Gets the file event processor for accessing queue and shutdown state.
    /// </summary>
    public FileEventProcessor EventProcessor => _eventProcessor;

    /// <summary>
    /// Gets the conflict resolution strategy currently in use.
    /// </summary>
    public ConflictResolutionStrategy ConflictResolution
    {
        get => _conflictResolutionStrategy;
        set
        {
            _conflictResolutionStrategy = value;
            ActivityLog.LogDebug($"Set to {value}");
        }
    }

    /// <summary>
    /// Gets the document path being monitored by the file watcher.
    /// </summary>
    public string DocumentPath => _fileWatcher.DocumentPath;
    
    /// <summary>
    /// Gets the cloud file manager for accessing cloud file metadata.
    /// </summary>
    public CloudFileManager CloudFileManager => _cloudFileManager;
    
    /// <summary>
    /// Gets the cloud project manager for accessing cloud project metadata.
    /// </summary>
    public CloudProjectManager CloudProjectManager => _cloudProjectManager;
    
    /// <summary>
    /// Gets the cloud scanner for accessing scan statistics and state.
    /// </summary>
    public CloudScanner CloudScanner => _cloudScanner;
    
    /// <summary>
    /// Gets the local file manager for accessing local file metadata.
    /// </summary>
    public LocalFileManager LocalFiles => _localFileManager;

    /// <summary>
    /// Gets the local file system scanner for accessing scan statistics.
    /// </summary>
    public FileSystemScanner LocalScanner => _fileSystemScanner;

    /// <summary>
    /// Gets the maximum number of events processed per second.
    /// </summary>
    public int MaxEventsPerSecond => _eventProcessor.MaxEventsPerSecond;

    /// <summary>
    /// Gets the minimum delay between events in milliseconds (throttle rate).
    /// </summary>
    public double MinDelayBetweenEventsMs => _eventProcessor.MinDelayBetweenEventsMs;

    /// <summary>
    /// Gets whether the network is currently available.
    /// </summary>
    public bool IsNetworkAvailable => _isNetworkAvailable;

    /// <summary>
    /// Gets whether sync is paused due to network issues.
    /// </summary>
    public bool IsPausedDueToNetwork => _isPausedDueToNetwork;

    /// <summary>
    /// Gets the current queue size (events waiting to be processed).
    /// </summary>
    public int QueueSize => _eventProcessor.QueueSize;

    /// <summary>
    /// Gets the total number of local directories on disk.
    /// </summary>
    public int TotalLocalDirectories => _totalLocalDirectories;

    /// <summary>
    /// Gets the total number of local files on disk.
    /// </summary>
    public int TotalLocalFiles => _totalLocalFiles;

    /// <summary>
    /// Gets the total number of cloud files.
    /// </summary>
    public int TotalCloudFiles => _totalCloudFiles;

    /// <summary>
    /// Gets the total number of cloud projects.
    /// </summary>
    public int TotalCloudProjects => _totalCloudProjects;

    /// <summary>
    /// Gets the file watcher instance.
    /// </summary>
    public FileWatcher FileWatcher => _fileWatcher;
   
    /// <summary>
    /// Starts synchronization: local scan, optional cloud scan, and optional file watching.
    /// </summary>
    /// <param name="performLocalScan">Whether to perform initial local file scan.</param>
    /// <param name="performWatching">Whether to enable file watching.</param>
    /// <param name="performCloudScan">Whether to perform initial cloud scan.</param>
    public async Task StartAsync(bool performLocalScan = true, bool performCloudScan = true, bool performWatching = true)
    {
        ActivityLog.LogDebug($"started...");
        ActivityLog.LogInfo($"Sync: started...");
        
        // The processor is reset before any phase runs, so events left from an earlier session do
        // not mix with the new scans.
        _eventProcessor.Reset();

        // Stop detaches these handlers, so they are attached again here, detached first so that
        // the constructor's subscription is never doubled.
        _cloudScanner.ConflictResolved -= OnScannerConflictResolved;
        _cloudScanner.ConflictResolved += OnScannerConflictResolved;
        _fileSystemScanner.ConflictResolved -= OnScannerConflictResolved;
        _fileSystemScanner.ConflictResolved += OnScannerConflictResolved;
        _cloudScanner.NetworkError -= OnNetworkError;
        _cloudScanner.NetworkError += OnNetworkError;
        _fileSystemScanner.NetworkError -= OnNetworkError;
        _fileSystemScanner.NetworkError += OnNetworkError;
        _eventProcessor.NetworkError -= OnNetworkError;
        _eventProcessor.NetworkError += OnNetworkError;
        
        // Phases 1 and 2 always run; the flags only control phases 3 to 6. Phase 6 depends on
        // performCloudScan, so with cloud scanning off no periodic timer is created.
        if (!await ExecuteStartupStep1Async())
            return;

        if (!await ExecuteStartupStep2Async())
            return;

        if (performCloudScan)
        {
            if (!await ExecuteStartupStep3Async())
                return;
        }

        if (performLocalScan)
        {
            if (!await ExecuteStartupStep4Async())
                return;
        }

        if (performWatching)
        {
            if (!await ExecuteStartupStep5Async())
                return;
        }

        // The periodic timer starts only after scanning and watching are running, so its first
        // scan cannot overlap the startup scans unless a phase takes longer than the 5-minute due
        // time.
        if (performCloudScan)
        {
            if (!await ExecuteStartupStep6Async())
                return;
        }

        ActivityLog.LogDebug("SyncController.StartAsync: Successful");
    }

    private async Task<bool> ExecuteStartupStep1Async()
    {
        // Phase 1: Fast initial local file scan - need complete list before FileSystemWatcher starts
        for (int attempt = 1; attempt <= StartupMaxRetries; attempt++)
        {
            try
            {
                ActivityLog.LogDebug($"Sync Phase 1 - List local files & directories (attempt {attempt}/{StartupMaxRetries})");
                ActivityLog.LogInfo("Sync: Phase 1 - List local files & directories");
                await _localFileManager.ListFilesAsync(forceRefresh: true, includeSubdirectories: true);

                // Update cached counts for UI
                var statsCounts = _localFileManager.Count;
                _totalLocalFiles = statsCounts[0];
                _totalLocalDirectories = statsCounts[1];

                return true;
            }
            catch (Exception ex)
            {
                ActivityLog.LogDebug($"Error in Phase 1 (attempt {attempt}/{StartupMaxRetries}): {ex.Message}");

                if (attempt < StartupMaxRetries)
                {
                    ActivityLog.LogInfo($"Sync: Phase 1 failed, retrying in 1 minute... (attempt {attempt}/{StartupMaxRetries})");
                    await Task.Delay(StartupRetryDelayMs);
                }
                else
                {
                    ActivityLog.LogError($"Sync: Phase 1 failed after {StartupMaxRetries} attempts. Aborting startup.");
                    return false;
                }
            }
        }
        //should not reach this here..
        return false;
    }

    private async Task<bool> ExecuteStartupStep2Async()
    {
        // Phase 2: Load complete cloud metadata - need full list before scanning
        for (int attempt = 1; attempt <= StartupMaxRetries; attempt++)
        {
            try
            {
                ActivityLog.LogDebug($"Sync Phase 2 - List cloud files & projects (attempt {attempt}/{StartupMaxRetries})");
                ActivityLog.LogInfo($"Sync: Phase 2 - List cloud files & projects");
                _cloudFileManager.ClearCache();
                _cloudProjectManager.ClearCache();
                // This token source is local and never cancelled or disposed, so a listing started
                // here is not tied to _shutdownCts.
                var cancellationTokenSource = new CancellationTokenSource();
                await _cloudScanner.ListAsync(forceRefresh: true, cancellationTokenSource.Token);

                // Update cached counts for UI
                _totalCloudFiles = _cloudFileManager.Count;
                _totalCloudProjects = _cloudProjectManager.Count;

                // Check for errors during listing - treat as failure if errors occurred
                int totalErrors = _cloudFileManager.ListErrorCount + _cloudProjectManager.ListErrorCount;
                if (totalErrors > 0)
                {
                    // Reaching here means the first listing reported errors, so this path runs up
                    // to StartupMaxRetries further listings, each 5 minutes (300000 ms) apart,
                    // e.g. 3 × 5 = 15 minutes at most. It returns from the method directly, so the
                    // outer one-minute retry loop is never used for this case.
                    ActivityLog.LogDebug($"Phase 2 returned 0 files and 0 projects with {totalErrors} errors");
                    // Retry Phase 2 up to StartupMaxRetries times
                    for (int emptyRetry = 1; emptyRetry <= StartupMaxRetries; emptyRetry++)
                    {
                        ActivityLog.LogInfo($"Sync: Phase 2 returned empty with errors, retrying in 5 minutes... (attempt {emptyRetry}/{StartupMaxRetries})");
                        await Task.Delay(300000);

                        _cloudFileManager.ClearCache();
                        _cloudProjectManager.ClearCache();
                        // Error counts are reset only in this retry path; the first listing relies
                        // on whatever count the managers hold when the phase begins.
                        _cloudFileManager.ResetListErrorCount();
                        _cloudProjectManager.ResetListErrorCount();
                        // The retry reuses the token source made for the first listing, which is
                        // never cancelled, so this wait cannot be cut short by Stop.
                        await _cloudScanner.ListAsync(forceRefresh: true, cancellationTokenSource.Token);

                        _totalCloudFiles = _cloudFileManager.Count;
                        _totalCloudProjects = _cloudProjectManager.Count;
                        totalErrors = _cloudFileManager.ListErrorCount + _cloudProjectManager.ListErrorCount;

                        // If we now have files or projects, or no errors, consider it successful
                        if (_totalCloudFiles > 0 || _totalCloudProjects > 0 || totalErrors == 0)
                        {
                            ActivityLog.LogInfo($"Sync: Phase 2 retry successful - {_totalCloudFiles} files, {_totalCloudProjects} projects");
                            return true;
                        }
                    }
                    ActivityLog.LogError($"Sync: Phase 2 still empty with errors after {StartupMaxRetries} retries. Aborting startup.");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                ActivityLog.LogDebug($"Error in Phase 2 (attempt {attempt}/{StartupMaxRetries}): {ex.Message}");

                if (attempt < StartupMaxRetries)
                {
                    ActivityLog.LogInfo($"Sync: Phase 2 failed, retrying in 1 minute... (attempt {attempt}/{StartupMaxRetries})");
                    await Task.Delay(StartupRetryDelayMs);
                }
                else
                {
                    ActivityLog.LogError($"Sync: Phase 2 failed after {StartupMaxRetries} attempts. Aborting startup.");
                    return false;
                }
            }
        }
        //should not reach this here..
        return false;
    }

    private async Task<bool> ExecuteStartupStep3Async()
    {
        // Phase 3: Cloud scan - find new cloud files and download them
        for (int attempt = 1; attempt <= StartupMaxRetries; attempt++)
        {
            try
            {
                ActivityLog.LogDebug($"SyncController.StartAsync: Phase 3 - Cloud scan started (attempt {attempt}/{StartupMaxRetries})");
                ActivityLog.LogInfo($"Sync: Phase 3 - Cloud scan started");
                _conflictsResolvedInCurrentScan = 0;
                OnScanPhaseChanged(new ScanPhaseChangedEventArgs(SyncPhase.CloudScanStarting, 0, 0, 0, "Scanning cloud files...", 0));
                _cloudScanner.Start(forceRefresh: false, _deleteCloudCopy, _biDirectionalSync);

                // The total is read once before the scan, so progress can go past it if the scan
                // adds files. Like the progress count, it covers files and projects.
                int totalCloudFiles = _cloudFileManager.Count + _cloudProjectManager.Count;
                int lastReportedProgress = -1;

                // The scanner runs on its own, and this loop polls it every 200 ms. An update is
                // raised only when the scanned count changes, which avoids flooding the UI with
                // identical progress events.
                while (_cloudScanner.IsRunning)
                {
                    int currentScanned = _cloudScanner.FilesScanned + _cloudScanner.ProjectScanned;
                    if (currentScanned != lastReportedProgress)
                    {
                        lastReportedProgress = currentScanned;
                        OnScanProgressChanged(new ScanProgressEventArgs(SyncPhase.CloudScanStarting, currentScanned, totalCloudFiles, _cloudScanner.FilesEnqueued));
                    }
                    await Task.Delay(200);
                }

                ActivityLog.LogDebug($"Phase 3 - Cloud scan completed. Files scanned: {_cloudScanner.FilesScanned}, Files enqueued: {_cloudScanner.FilesEnqueued}");
                ActivityLog.LogInfo($"Sync: Cloud scan completed. Files scanned: {_cloudScanner.FilesScanned}, Files enqueued: {_cloudScanner.FilesEnqueued}.");

                _totalCloudFiles = _cloudFileManager.Count;
                _totalCloudProjects = _cloudProjectManager.Count;
                OnScanPhaseChanged(new ScanPhaseChangedEventArgs(SyncPhase.CloudScanCompleted, _cloudScanner.FilesScanned, _cloudScanner.FilesEnqueued, _cloudScanner.ProjectScanned, $"Cloud scan complete: {_cloudScanner.FilesScanned} files, {_cloudScanner.ProjectScanned} projects", _conflictsResolvedInCurrentScan));
                return true;
            }
            catch (Exception ex)
            {
                ActivityLog.LogDebug($"Error in Phase 3 (attempt {attempt}/{StartupMaxRetries}): {ex.Message}");
                // The scanner is stopped before the next attempt so two scans never run at once.
                _cloudScanner.Stop();

                if (attempt < StartupMaxRetries)
                {
                    ActivityLog.LogInfo($"Sync: Phase 3 failed, retrying in 1 minute... (attempt {attempt}/{StartupMaxRetries})");
                    await Task.Delay(StartupRetryDelayMs);
                }
                else
                {
                    ActivityLog.LogError($"Sync: Phase 3 failed after {StartupMaxRetries} attempts. Aborting startup.");
                    return false;
                }
            }
        }
        //should not reach this here..
        return false;
    }

    private async Task<bool> ExecuteStartupStep4Async()
    {
        // Phase 4: Local file system scan - compare local files against cloud metadata
        for (int attempt = 1; attempt <= StartupMaxRetries; attempt++)
        {
            try
            {
                ActivityLog.LogDebug($"SyncController.StartAsync: Phase 4 - File system scan started (attempt {attempt}/{StartupMaxRetries})");
                ActivityLog.LogInfo($"Sync: Phase 4 - File system scan started.");
                _conflictsResolvedInCurrentScan = 0;
                OnScanPhaseChanged(new ScanPhaseChangedEventArgs(SyncPhase.LocalScanStarting, 0, 0, 0, "Scanning local files...", 0));
                _fileSystemScanner.Start(_deleteCloudCopy, _biDirectionalSync);

                int lastReportedLocalProgress = -1;
                while (_fileSystemScanner.IsRunning)
                {
                    int currentScanned = _fileSystemScanner.FilesScanned;
                    if (currentScanned != lastReportedLocalProgress)
                    {
                        lastReportedLocalProgress = currentScanned;
                        OnScanProgressChanged(new ScanProgressEventArgs(SyncPhase.LocalScanStarting, currentScanned, 0, _fileSystemScanner.FilesEnqueued));
                    }
                    await Task.Delay(200);
                }

                ActivityLog.LogDebug($"Phase 4 - File system scan completed. Files scanned: {_fileSystemScanner.FilesScanned}, Files enqueued: {_fileSystemScanner.FilesEnqueued}");
                ActivityLog.LogInfo($"Sync: File scan completed. Files scanned: {_fileSystemScanner.FilesScanned}, Files enqueued: {_fileSystemScanner.FilesEnqueued}.");

                // Update cached counts for UI after local scan completes
                _totalLocalFiles = _fileSystemScanner.FilesScanned;
                OnScanPhaseChanged(new ScanPhaseChangedEventArgs(SyncPhase.LocalScanCompleted, _fileSystemScanner.FilesScanned, _fileSystemScanner.FilesEnqueued, 0, $"Local scan complete: {_fileSystemScanner.FilesScanned} files found", _conflictsResolvedInCurrentScan));
                return true;
            }
            catch (Exception ex)
            {
                ActivityLog.LogDebug($"Error in Phase 4 (attempt {attempt}/{StartupMaxRetries}): {ex.Message}");
                _fileSystemScanner.Stop();

                if (attempt < StartupMaxRetries)
                {
                    ActivityLog.LogInfo($"Sync: Phase 4 failed, retrying in 1 minute... (attempt {attempt}/{StartupMaxRetries})");
                    await Task.Delay(StartupRetryDelayMs);
                }
                else
                {
                    ActivityLog.LogError($"Sync: Phase 4 failed after {StartupMaxRetries} attempts. Aborting startup.");
                    return false;
                }
            }
        }
        //should not reach this here..
        return false;
    }

    private async Task<bool> ExecuteStartupStep5Async()
    {
        // Phase 5: Start real-time file watching - monitor for changes after scan
        for (int attempt = 1; attempt <= StartupMaxRetries; attempt++)
        {
            try
            {
                ActivityLog.LogDebug($"SyncController.StartAsync: Phase 5 - File monitoring started (attempt {attempt}/{StartupMaxRetries})");
                ActivityLog.LogInfo($"Sync: Phase 5 - File monitoring started");
                // Unsubscribing first keeps the handler from being attached twice when StartAsync
                // runs again after Stop, since the constructor already subscribes once.
                _fileWatcher.Error -= OnFileWatcherError;
                _fileWatcher.Error += OnFileWatcherError;
                _fileWatcher.Start(_deleteCloudCopy, _biDirectionalSync);
                OnScanPhaseChanged(new ScanPhaseChangedEventArgs(SyncPhase.FileWatchingStarted, 0, 0, 0, "Now monitoring for file changes", 0));
                return true;
            }
            catch (Exception ex)
            {
                ActivityLog.LogDebug($"Error in Phase 5 (attempt {attempt}/{StartupMaxRetries}): {ex.Message}");

                if (attempt < StartupMaxRetries)
                {
                    ActivityLog.LogInfo($"Sync: Phase 5 failed, retrying in 1 minute... (attempt {attempt}/{StartupMaxRetries})");
                    await Task.Delay(StartupRetryDelayMs);
                }
                else
                {
                    ActivityLog.LogError($"Sync: Phase 5 failed after {StartupMaxRetries} attempts. Aborting startup.");
                    return false;
                }
            }
        }
        //should not reach this here..
        return false;
    }

    private async Task<bool> ExecuteStartupStep6Async()
    {
        // Phase 6: Start periodic cloud scan (every 5 minutes) - now that all other operations are complete
        for (int attempt = 1; attempt <= StartupMaxRetries; attempt++)
        {
            try
            {
                ActivityLog.LogDebug($"SyncController.StartAsync: Phase 6 - Periodic cloud scan scheduled (attempt {attempt}/{StartupMaxRetries})");
                ActivityLog.LogInfo("Sync: Incremental Cloud scan scheduled...");
                // The first tick comes after 5 minutes rather than at once, because phase 3 has
                // just run a full cloud scan. Calling StartAsync again replaces this field without
                // disposing the previous timer.
                _cloudScanTimer = new Timer(OnCloudScanTimerElapsed, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
                return true;
            }
            catch (Exception ex)
            {
                ActivityLog.LogDebug($"Error in Phase 6 (attempt {attempt}/{StartupMaxRetries}): {ex.Message}");

                if (attempt < StartupMaxRetries)
                {
                    ActivityLog.LogInfo($"Sync: Phase 6 failed, retrying in 1 minute... (attempt {attempt}/{StartupMaxRetries})");
                    await Task.Delay(StartupRetryDelayMs);
                }
                else
                {
                    ActivityLog.LogError($"Sync: Phase 6 failed after {StartupMaxRetries} attempts. Aborting startup.");
                    return false;
                }
            }
        }
        //should not reach this here..
        return false;
    }

    /// <summary>
    /// Stops file watching and processing.
    /// </summary>
    public void Stop()
    {
        ActivityLog.LogDebug("SyncController.Stop: Stoping operation");
        ActivityLog.LogInfo("Sync: stopping...");
        // Cancel comes first so timer callbacks and on-demand scans that check the token stop
        // before the components are torn down.
        _shutdownCts.Cancel();
        
        // Stop periodic cloud scan timer
        if (_cloudScanTimer != null)
        {
            // Timer callbacks may already be queued when this runs, which is why each callback
            // also checks _shutdownCts.
            _cloudScanTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _cloudScanTimer.Dispose();
            _cloudScanTimer = null;
            ActivityLog.LogDebug("SyncController.Stop: Periodic cloud scan timer stopped");
        }
        
        // Stop connectivity check timer
        if (_connectivityCheckTimer != null)
        {
            _connectivityCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _connectivityCheckTimer.Dispose();
            _connectivityCheckTimer = null;
            ActivityLog.LogDebug("Connectivity check timer stopped");
        }
        // A network pause ends with its timer, so the next StartAsync begins unpaused.
        _isPausedDueToNetwork = false;
        _isNetworkAvailable = true;
        
        // Unsubscribe from component events
        if (_cloudScanner != null)
        {
            // Handlers are detached here; StartAsync attaches them again, and phase 5 the
            // watcher's Error handler.
            _cloudScanner.ConflictResolved -= OnScannerConflictResolved;
            _cloudScanner.NetworkError -= OnNetworkError;
        }
        if (_fileSystemScanner != null)
        {
            _fileSystemScanner.ConflictResolved -= OnScannerConflictResolved;
            _fileSystemScanner.NetworkError -= OnNetworkError;
        }
        if (_eventProcessor != null)
        {
            _eventProcessor.NetworkError -= OnNetworkError;
        }

        _cloudScanner?.Stop();
        _fileSystemScanner?.Stop();
        if (_fileWatcher != null)
        {
            _fileWatcher.Error -= OnFileWatcherError;
            _fileWatcher.Stop();
        }
        _eventProcessor?.Stop();
        
        // Create fresh CTS for next session
        _shutdownCts.Dispose();
        _shutdownCts = new CancellationTokenSource();
        
        ActivityLog.LogDebug("SyncController.Stop: Successfully stopped");
        ActivityLog.LogInfo("Sync: stopped.");
    }

    /// <summary>
    /// Clears all caches for cloud files and local files.
    /// Call this when changing bidirectional sync or delete cloud files settings
    /// to ensure the next sync has a clean slate.
    /// </summary>
    public void ClearAllCaches()
    {
        // Project caches and the directory and project counts are left untouched here; only file
        // caches and file counts are reset.
        _cloudFileManager.InvalidateCache();
        _localFileManager.InvalidateCache();

        // Reset cached counts for UI
        _totalLocalFiles = 0;
        _totalCloudFiles = 0;

        ActivityLog.LogInfo("Sync: All caches cleared.");
    }

    /// <summary>
    /// Handles network connectivity issues by pausing sync and scheduling periodic checks.
    /// </summary>
    public async Task<bool> HandleNetworkErrorAsync()
    {
        // Check connectivity first
        bool isConnected = await NetConnectionHelper.CheckConnectivityAsync();

        // When connectivity is present, the error is treated as a passing one and sync keeps
        // running without a pause.
        if (!isConnected)
        {
            await PauseDueToNetworkAsync();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Pauses sync operations due to network connectivity issues.
    /// </summary>
    public Task PauseDueToNetworkAsync()
    {
        // This guard makes pausing idempotent, so errors arriving together from the scanners and
        // processor start only one connectivity timer.
        if (_isPausedDueToNetwork)
        {
            ActivityLog.LogDebug("Sync already paused due to network issues");
            return Task.CompletedTask;
        }

        _isNetworkAvailable = false;
        _isPausedDueToNetwork = true;
        ActivityLog.LogWarning("Sync: Network unavailable - pausing synchronization.");
        ActivityLog.LogInfo("Sync: Paused due to network connectivity.");

        // Stop event processor
        _eventProcessor.Stop();

        // Stop periodic cloud scan timer
        if (_cloudScanTimer != null)
        {
            // The timer is paused with Infinite rather than disposed, so it can be resumed without
            // creating a new one.
            _cloudScanTimer.Change(Timeout.Infinite, Timeout.Infinite);
            ActivityLog.LogDebug("Periodic cloud scan timer paused");
        }

        // Fire network connectivity changed event
        NetworkConnectivityChanged?.Invoke(this, new NetworkConnectivityChangedEventArgs(false, "Network unavailable - synchronization paused. Will check every 5 minutes."));

        // Start 5-minute timer to check for connectivity restoration
        _connectivityCheckTimer?.Dispose();
        _connectivityCheckTimer = new Timer(OnConnectivityCheckTimerElapsed, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        ActivityLog.LogDebug("Connectivity check timer started (5-minute interval)");

        return Task.CompletedTask;
    }

    /// <summary>
    /// Resumes sync operations after network connectivity is restored.
    /// </summary>
    public async Task ResumeSyncingAsync()
    {
        if (!_isPausedDueToNetwork)
        {
            ActivityLog.LogDebug("Sync not paused, nothing to resume");
            return;
        }

        // The flags are cleared before the processor restarts, so network errors raised during
        // resume start a new pause instead of being ignored.
        _isNetworkAvailable = true;
        _isPausedDueToNetwork = false;
        ActivityLog.LogSuccess("Sync: Network connectivity restored.");
        ActivityLog.LogInfo("Sync: Resuming after network restored.");

        // Stop connectivity check timer
        if (_connectivityCheckTimer != null)
        {
            _connectivityCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _connectivityCheckTimer.Dispose();
            _connectivityCheckTimer = null;
            ActivityLog.LogDebug("Connectivity check timer stopped");
        }

        // Restart event processor
        _eventProcessor.Start();

        // Restart periodic cloud scan timer
        if (_cloudScanTimer != null)
        {
            // Resuming restarts the full 5-minute due time rather than keeping the earlier
            // schedule. If phase 6 never ran, the timer stays null and no periodic scans begin.
            _cloudScanTimer.Change(TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
            ActivityLog.LogDebug("Periodic cloud scan timer resumed");
        }

        // Fire network connectivity changed event
        NetworkConnectivityChanged?.Invoke(this, new NetworkConnectivityChangedEventArgs(true, "Network connectivity restored - synchronization resumed."));

        // Trigger immediate cloud scan to catch up
        if (!_cloudScanner.IsRunning)
        {
            ActivityLog.LogDebug("Triggering cloud scan after network restoration");
            _conflictsResolvedInCurrentScan = 0;
            OnScanPhaseChanged(new ScanPhaseChangedEventArgs(SyncPhase.CloudScanStarting, 0, 0, 0, "Syncing after network restored...", 0));
            _cloudScanner.Start(forceRefresh: true, _deleteCloudCopy, _biDirectionalSync);
            
            // This wait does not check _shutdownCts, so a Stop during the catch-up scan is noticed
            // only through the scanner ending.
            while (_cloudScanner.IsRunning)
            {
                await Task.Delay(200);
            }
            OnScanPhaseChanged(new ScanPhaseChangedEventArgs(SyncPhase.CloudScanCompleted, _cloudScanner.FilesScanned, _cloudScanner.FilesEnqueued, _cloudScanner.ProjectScanned, $"Sync complete: {_cloudScanner.FilesEnqueued} files to sync", _conflictsResolvedInCurrentScan));
        }
    }

    /// <summary>
    /// Triggers an on-demand cloud scan, useful when settings like BiDirectionalSync change.
    /// </summary>
    public async Task TriggerCloudScanAsync()
    {
        // Skip if shutdown is in progress - Task.Run holds reference to shutting-down objects
        if (_shutdownCts.IsCancellationRequested)
        {
            ActivityLog.LogDebug("Skipping on-demand cloud scan - shutdown in progress");
            return;
        }

        if (_isPausedDueToNetwork)
        {
            ActivityLog.LogDebug("Skipping on-demand cloud scan - paused due to network issues");
            return;
        }

        if (_cloudScanner.IsRunning)
        {
            ActivityLog.LogDebug("Stopping current cloud scan to apply new settings");
            _cloudScanner.Stop();
            
            // Wait a short time for the scan to stop
            var stopwatch = Stopwatch.StartNew();
            while (_cloudScanner.IsRunning && stopwatch.ElapsedMilliseconds < 2000)
            {
                await Task.Delay(50);
            }
            
            // Clear caches since settings changed
            _cloudFileManager.ClearCache();
            _cloudProjectManager.ClearCache();
        }

        ActivityLog.LogDebug("Triggering on-demand cloud scan");
        _conflictsResolvedInCurrentScan = 0;
        OnScanPhaseChanged(new ScanPhaseChangedEventArgs(SyncPhase.CloudScanStarting, 0, 0, 0, "Scanning for cloud changes...", 0));
        _cloudScanner.Start(forceRefresh: true, _deleteCloudCopy, _biDirectionalSync);
        // Stop replaces _shutdownCts, so this scan watches the token it started under.
        var shutdownToken = _shutdownCts.Token;
        
        // Wait for scan to complete (or until shutdown)
        while (_cloudScanner.IsRunning && !shutdownToken.IsCancellationRequested)
        {
            await Task.Delay(200);
        }
        // On shutdown the counts and the completed event are skipped, so the UI never reports a
        // scan that was cut short as finished.
        if (!shutdownToken.IsCancellationRequested)
        {
            // Update cached counts for UI after scan completes
            _totalCloudFiles = _cloudFileManager.Count;
            _totalCloudProjects = _cloudProjectManager.Count;

            OnScanPhaseChanged(new ScanPhaseChangedEventArgs(SyncPhase.CloudScanCompleted, _cloudScanner.FilesScanned, _cloudScanner.FilesEnqueued, _cloudScanner.ProjectScanned, $"Scan complete: {_cloudScanner.FilesEnqueued} files to sync", _conflictsResolvedInCurrentScan));
            ActivityLog.LogDebug($"On-demand cloud scan completed. Files scanned: {_cloudScanner.FilesScanned}, Files enqueued: {_cloudScanner.FilesEnqueued}");
        }
    }

    /// <summary>
    /// Handles OnConnectivityCheckTimerElapsed events.
    /// </summary>
    private async void OnConnectivityCheckTimerElapsed(object? state)
    {
        // Skip if shutdown is in progress - Task.Run holds reference to shutting-down objects
        if (_shutdownCts.IsCancellationRequested)
        {
            ActivityLog.LogDebug("Skipping connectivity check - shutdown in progress");
            return;
        }

        try
        {
            // Check if network connectivity is restored
            var isConnected = await NetConnectionHelper.CheckConnectivityAsync();

            // Check shutdown again after async operation
            if (_shutdownCts.IsCancellationRequested)
            {
                return;
            }

            if (isConnected)
            {
                ActivityLog.LogDebug("Network connectivity restored");
                await ResumeSyncingAsync();
            }
            else
            {
                // The timer is periodic, so no rescheduling is needed; it keeps firing until
                // ResumeSyncingAsync or Stop disposes it.
                ActivityLog.LogDebug("Network still unavailable, will check again in 5 minutes");
                // Timer will fire again in 5 minutes
            }
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug("Error during connectivity check: " + ex.Message);
        }
    }

    /// <summary>
    /// Handles OnNetworkError events.
    /// </summary>
    private async void OnNetworkError(object? sender, Exception e)
    {
        ActivityLog.LogDebug("SyncController received network error from " + sender?.GetType().Name + ": " + e.Message);
        
        // If we're already paused due to network, don't re-handle
        if (_isPausedDueToNetwork)
        {
            ActivityLog.LogDebug("Already paused due to network issues, ignoring additional error");
            return;
        }
        
        await HandleNetworkErrorAsync();
    }

    /// <summary>
    /// Handles OnCloudScanTimerElapsed events.
    /// </summary>
    private async void OnCloudScanTimerElapsed(object? state)
    {
        try
        {
            // Skip if shutdown is in progress - Task.Run holds reference to shutting-down objects
            if (_shutdownCts.IsCancellationRequested)
            {
                ActivityLog.LogDebug("Skipping periodic cloud scan - shutdown in progress");
                return;
            }

            if (_isPausedDueToNetwork)
            {
                ActivityLog.LogDebug("Skipping periodic cloud scan - paused due to network issues");
                return;
            }

            // System.Threading.Timer fires again even while an earlier callback is still awaiting,
            // so this guard keeps periodic scans from overlapping.
            if (_cloudScanner.IsRunning)
            {
                ActivityLog.LogDebug("SyncController.OnCloudScanTimerElapsed: Cloud scan already running, skipping this interval");
                return;
            }

            _conflictsResolvedInCurrentScan = 0;
            OnScanPhaseChanged(new ScanPhaseChangedEventArgs(SyncPhase.PeriodicCloudScanStarting, 0, 0, 0, "Checking for cloud updates...", 0));
            _cloudScanner.Start(true, _deleteCloudCopy, _biDirectionalSync);
            // Stop replaces _shutdownCts, so this scan watches the token it started under.
            var shutdownToken = _shutdownCts.Token;
            int totalFiles = _cloudFileManager.Count;
            int totalProjects = _cloudProjectManager.Count;
            int lastReported = -1;

            // The loop also exits on shutdown, so a periodic scan does not keep the callback alive
            // after Stop.
            while (_cloudScanner.IsRunning && !shutdownToken.IsCancellationRequested)
            {
                int currentScanned = _cloudScanner.FilesScanned + _cloudScanner.ProjectScanned;
                if (currentScanned != lastReported)
                {
                    lastReported = currentScanned;
                    OnScanProgressChanged(new ScanProgressEventArgs(SyncPhase.PeriodicCloudScanStarting, currentScanned, totalFiles + totalProjects, _cloudScanner.FilesEnqueued));
                }
                await Task.Delay(200);
            }

            // Exit early if shutdown was requested
            if (shutdownToken.IsCancellationRequested)
            {
                ActivityLog.LogDebug("SyncController.OnCloudScanTimerElapsed: Shutdown requested, exiting early");
                return;
            }

            ActivityLog.LogDebug($"Successfully completed. Files scanned: {_cloudScanner.FilesScanned}, Files enqueued: {_cloudScanner.FilesEnqueued}");

            // Update cached counts for UI after scan completes
            _totalCloudFiles = _cloudFileManager.Count;
            _totalCloudProjects = _cloudProjectManager.Count;
            OnScanPhaseChanged(new ScanPhaseChangedEventArgs(SyncPhase.PeriodicCloudScanCompleted, _cloudScanner.FilesScanned, _cloudScanner.FilesEnqueued, _cloudScanner.ProjectScanned, $"Cloud check complete: {_cloudScanner.FilesEnqueued} files to sync", _conflictsResolvedInCurrentScan));
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug("Error - " + ex.Message);
        }
    }

    /// <summary>
    /// Handles OnFileWatcherError events.
    /// </summary>
    private async void OnFileWatcherError(object? sender, FileWatcherErrorEventArgs e)
    {
        ActivityLog.LogDebug($"Received FileWatcher error: {e.Exception.Message}");
        ActivityLog.LogWarning($"Sync: FileWatcher error detected: {e.Exception.Message}");
        // The error is forwarded to subscribers before recovery, so the UI hears of it even if the
        // restart fails.
        FileWatcherError?.Invoke(this, e);

        // Attempt to recover from watcher failures
        try
        {
            // An overflow means the watcher's buffer dropped events, so a restart alone would miss
            // changes made meanwhile. A forced cloud scan is run as well to reconcile them.
            if (e.IsBufferOverflow)
            {
                // Buffer overflow means some events may have been lost
                // We need to restart the watcher AND trigger a full rescan to catch missed changes
                ActivityLog.LogDebug($"SyncController.OnFileWatcherError: Buffer overflow detected - restarting watcher and triggering rescan");
                ActivityLog.LogWarning($"Sync: Buffer overflow - some file changes may have been missed. Restarting and rescanning...");
                
                _fileWatcher.Restart();
                
                // Trigger a cloud scan to catch any missed changes (will also queue local changes)
                if (!_cloudScanner.IsRunning)
                {
                    OnScanPhaseChanged(new ScanPhaseChangedEventArgs(SyncPhase.CloudScanStarting, 0, 0, 0, "Rescanning after buffer overflow...", 0));
                    _cloudScanner.Start(forceRefresh: true, _deleteCloudCopy, _biDirectionalSync);
                    while (_cloudScanner.IsRunning)
                    {
                        await Task.Delay(200);
                    }
                    // The conflict count is passed as 0 here rather than the running counter, so
                    // conflicts found during this rescan are not reported in the completed event.
                    OnScanPhaseChanged(new ScanPhaseChangedEventArgs(SyncPhase.CloudScanCompleted, _cloudScanner.FilesScanned, _cloudScanner.FilesEnqueued, _cloudScanner.ProjectScanned, $"Rescan complete: {_cloudScanner.FilesEnqueued} files to sync", 0));
                }
                
                ActivityLog.LogSuccess($"Sync: Recovery complete - watcher restarted and rescan finished.");
            }
            else
            {
                // Other errors - just restart the watcher
                ActivityLog.LogDebug($"SyncController.OnFileWatcherError: Attempting to restart FileWatcher after error");
                ActivityLog.LogInfo($"Sync: Attempting to restart file watcher...");
                _fileWatcher.Restart();
                ActivityLog.LogSuccess($"Sync: FileWatcher restarted successfully.");
            }
        }
        catch (Exception recoveryEx)
        {
            ActivityLog.LogDebug($"Error during recovery - {recoveryEx.Message}");
            ActivityLog.LogError($"Sync: Failed to recover from FileWatcher error: {recoveryEx.Message}");
        }
    }
    
    /// <summary>
    /// Raises the ScanPhaseChanged event.
    /// </summary>
    protected virtual void OnScanPhaseChanged(ScanPhaseChangedEventArgs e)
    {
        ScanPhaseChanged?.Invoke(this, e);
    }
    
    /// <summary>
    /// Raises the ScanProgressChanged event.
    /// </summary>
    protected virtual void OnScanProgressChanged(ScanProgressEventArgs e)
    {
        ScanProgressChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Handles conflict resolution events from the cloud scanner by counting them and forwarding to UI.
    /// </summary>
    private void OnScannerConflictResolved(object? sender, ConflictResolvedEventArgs e)
    {
        ActivityLog.LogDebug($"Conflict resolved for {e.FileName} - {e.Message}");
        // The counter is shared by all scans and reset at each scan start. A local and a cloud
        // scan running together add to the same count. It is not synchronized, so updates from
        // other threads could be lost.
        _conflictsResolvedInCurrentScan++;
        ConflictResolved?.Invoke(this, e);
    }
}
