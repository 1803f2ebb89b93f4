using System;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenreRel.Wpf.ViewModels.Base;

namespace FenreRel.Wpf.ViewModels;

/// <summary>
/// ViewModel for the settings view.
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    private readonly DispatcherTimer _statusUpdateTimer;
    private readonly DispatcherTimer _usageUpdateTimer;
    private bool _isRevertingToggle;

    /// <summary>
    /// CanSyncNow reads this field, so SyncNowCommand is re-queried whenever sign-in state changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountStatusText))]
    [NotifyPropertyChangedFor(nameof(AccountButtonText))]
    [NotifyCanExecuteChangedFor(nameof(SyncNowCommand))]
    private bool _isAuthenticated;

    /// <summary>
    /// CanSyncNow, CanPauseResume and CanStop all read this field, so every command that depends on
    /// it is re-queried.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentSyncStatus))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(StatusIndicatorColor))]
    [NotifyCanExecuteChangedFor(nameof(SyncNowCommand))]
    [NotifyCanExecuteChangedFor(nameof(PauseCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopCommand))]
    private bool _isSyncing;

    /// <summary>
    /// Only PauseCommand depends on the paused state, through CanPauseResume.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentSyncStatus))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(StatusIndicatorColor))]
    [NotifyPropertyChangedFor(nameof(PauseButtonText))]
    [NotifyCanExecuteChangedFor(nameof(PauseCommand))]
    private bool _isPaused;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentSyncStatus))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(StatusIndicatorColor))]
    private bool _hasError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LastSyncText))]
    private string _lastSyncedFile = string.Empty;

    /// <summary>
    /// With IsSyncing true, moving between zero and non-zero pending files switches the status
    /// between Monitoring and Syncing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PendingFilesText))]
    [NotifyPropertyChangedFor(nameof(CurrentSyncStatus))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(StatusIndicatorColor))]
    private int _pendingFiles;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LocalFilesText))]
    private int _totalLocalFiles;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LocalFilesText))]
    private int _totalLocalDirectories;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CloudFilesText))]
    private int _totalCloudFiles;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CloudFilesText))]
    private int _totalCloudProjects;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StorageUsageText))]
    private long _storageUsedBytes;

    /// <summary>
    /// This default is 1 GiB, so StorageUsageText shows "/ 1.00 GB" until a real total is set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StorageUsageText))]
    private long _storageTotalBytes = 1073741824L;

    [ObservableProperty]
    private bool _deleteServerCopy;

    [ObservableProperty]
    private bool _biDirectionalSync;

    /// <summary>
    /// ConflictResolutionIndex is notified along with this field, so the ComboBox follows a
    /// strategy set in code.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConflictResolutionIndex))]
    private ConflictResolutionStrategy _conflictResolution = ConflictResolutionStrategy.KeepNewest;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LogInfoText))]
    private int _logEntryCount;

    /// <summary>
    /// ThemeIndex is notified along with this field so the ComboBox follows theme changes made in
    /// code.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ThemeIndex))]
    private AppTheme _currentTheme = AppTheme.System;

    /// <summary>
    /// Event raised when sync status is updated.
    /// </summary>
    public event EventHandler? SyncStatusUpdateRequested;

    /// <summary>
    /// Event raised when usage data should be fetched.
    /// </summary>
    public event EventHandler? UsageDataRequested;

    /// <summary>
    /// Event raised when Sync Now is clicked.
    /// </summary>
    public event EventHandler? SyncNowClicked;

    /// <summary>
    /// Event raised when Pause is clicked.
    /// </summary>
    public event EventHandler? PauseClicked;

    /// <summary>
    /// Event raised when Stop is clicked.
    /// </summary>
    public event EventHandler? StopClicked;

    /// <summary>
    /// Event raised when Reset is clicked.
    /// </summary>
    public event EventHandler? ResetClicked;

    /// <summary>
    /// Event raised when Logout is clicked.
    /// </summary>
    public event EventHandler? LogoutClicked;

    /// <summary>
    /// Event raised when View Logs is clicked.
    /// </summary>
    public event EventHandler? ViewLogsClicked;

    /// <summary>
    /// Event raised when Clear Logs is clicked.
    /// </summary>
    public event EventHandler? ClearLogsClicked;

    /// <summary>
    /// Event requesting confirmation for a potentially dangerous toggle.
    /// </summary>
    public event EventHandler<ToggleConfirmationEventArgs>? ToggleConfirmationRequested;

    /// <summary>
    /// Event raised when DeleteServerCopy setting changes (after confirmation).
    /// </summary>
    public event EventHandler<bool>? DeleteServerCopyChanged;

    /// <summary>
    /// Event raised when BiDirectionalSync setting changes (after confirmation).
    /// </summary>
    public event EventHandler<bool>? BiDirectionalSyncChanged;

    /// <summary>
    /// Event raised when conflict resolution policy changes.
    /// </summary>
    public event EventHandler<ConflictResolutionStrategy>? ConflictPolicyChanged;

    /// <summary>
    /// Event raised when the app theme changes.
    /// </summary>
    public event EventHandler<AppTheme>? ThemeChanged;

    /// <summary>
    /// Gets the current sync status.
    /// Priority: Paused > Error > Monitoring > Syncing > Idle
    /// </summary>
    public SyncStatus CurrentSyncStatus
    {
        get
        {
            // Order matters. Paused hides Error, and Error hides any syncing state. For example,
            // IsSyncing with PendingFiles 3 gives Syncing, while IsSyncing with PendingFiles 0
            // gives Monitoring.
            if (IsPaused)
                return SyncStatus.Paused;
            if (HasError)
                return SyncStatus.Error;
            // Monitoring must be tested before the plain IsSyncing check, or it could never be
            // returned.
            if (IsSyncing && PendingFiles == 0)
                return SyncStatus.Monitoring;
            if (IsSyncing)
                return SyncStatus.Syncing;
            // Not syncing, with no pause and no error, is Idle.
            return SyncStatus.Idle;
        }
    }

    /// <summary>
    /// Gets the display text for the current status.
    /// </summary>
    public string StatusText => CurrentSyncStatus switch
    {
        SyncStatus.Paused => "(Paused)",
        SyncStatus.Error => "(Error)",
        SyncStatus.Monitoring => "(Monitoring)",
        SyncStatus.Syncing => "(Syncing)",
        _ => "(Idle)"
    };

    /// <summary>
    /// Gets the account status text.
    /// </summary>
    public string AccountStatusText => IsAuthenticated ? "(Signed in)" : "(Not signed in)";

    /// <summary>
    /// Gets the account button text.
    /// </summary>
    public string AccountButtonText => IsAuthenticated ? "Sign-Out" : "Sign-In";

    /// <summary>
    /// Gets the status indicator color based on current status (hex format).
    /// Green #22C55E = Monitoring, Yellow #EAB308 = Syncing, Red #EF4444 = Error, Gray #9CA3AF = Idle/Paused
    /// </summary>
    public string StatusIndicatorColor => CurrentSyncStatus switch
    {
        SyncStatus.Paused => "#9CA3AF",
        SyncStatus.Error => "#EF4444",
        SyncStatus.Monitoring => "#22C55E",
        SyncStatus.Syncing => "#EAB308",
        _ => "#9CA3AF"
    };

    /// <summary>
    /// Gets the pause/resume button text.
    /// </summary>
    public string PauseButtonText => IsPaused ? "Resume" : "Pause";

    /// <summary>
    /// Gets whether sync actions can be performed.
    /// </summary>
    public bool CanSyncNow => IsAuthenticated && !IsSyncing;

    /// <summary>
    /// Gets whether pause/resume is available.
    /// </summary>
    public bool CanPauseResume => IsSyncing || IsPaused;

    /// <summary>
    /// Gets whether stop is available.
    /// </summary>
    public bool CanStop => IsSyncing;

    /// <summary>
    /// Gets the last sync text for display.
    /// </summary>
    public string LastSyncText => string.IsNullOrEmpty(LastSyncedFile) ? "" : $"Last: {LastSyncedFile}";

    /// <summary>
    /// Gets the pending files text for display.
    /// </summary>
    public string PendingFilesText => $"Events: {PendingFiles}";

    /// <summary>
    /// Gets the Local files display text.
    /// </summary>
    public string LocalFilesText => $"Local: {TotalLocalFiles} {(TotalLocalFiles == 1 ? "file" : "files")}, {TotalLocalDirectories} {(TotalLocalDirectories == 1 ? "directory" : "directories")}";

    /// <summary>
    /// Gets the Cloud files display text.
    /// </summary>
    public string CloudFilesText => $"Cloud: {TotalCloudFiles} {(TotalCloudFiles == 1 ? "file" : "files")}, {TotalCloudProjects} {(TotalCloudProjects == 1 ? "project" : "projects")}";

    /// <summary>
    /// Gets the storage usage text.
    /// </summary>
    public string StorageUsageText
    {
        get
        {
            // 1073741824 is 1024^3 bytes. 1610612736 bytes shows as "1.50 GB".
            string used = StorageUsedBytes >= 1073741824L
                ? $"{StorageUsedBytes / 1073741824.0:F2} GB"
                : $"{StorageUsedBytes / 1048576L:N0} MB";

            string total = StorageTotalBytes >= 1073741824L
                ? $"{StorageTotalBytes / 1073741824.0:F2} GB"
                : $"{StorageTotalBytes / 1048576L:N0} MB";

            return $"Storage: {used} / {total}";
        }
    }

    /// <summary>
    /// Gets or sets the conflict resolution index (for ComboBox binding).
    /// </summary>
    public int ConflictResolutionIndex
    {
        get => (int)ConflictResolution;
        set
        {
            // Out-of-range values, including -1 from a ComboBox with no selection, are ignored and
            // leave the strategy unchanged. The 0–3 range relies on the enum's members having the
            // values 0 to 3 in the order of the ComboBox items.
            if (value >= 0 && value <= 3)
            {
                ConflictResolution = (ConflictResolutionStrategy)value;
            }
        }
    }

    /// <summary>
    /// Gets the log entry count text.
    /// </summary>
    public string LogInfoText => LogEntryCount switch
    {
        0 => "Log: Empty",
        1 => "Log: 1 entry",
        _ => $"Log: {LogEntryCount} entries"
    };

    /// <summary>
    /// Gets the app version for display.
    /// </summary>
    public string AppVersion => AppInfo.Version;

    /// <summary>
    /// Gets the copyright text.
    /// </summary>
    public string CopyrightText => AppInfo.Copyright;

    /// <summary>
    /// Gets or sets the theme index (for ComboBox binding).
    /// </summary>
    public int ThemeIndex
    {
        get => (int)CurrentTheme;
        set
        {
            // The 0–2 range relies on AppTheme's values matching the ComboBox item order. Other
            // indexes are ignored.
            if (value >= 0 && value <= 2)
            {
                CurrentTheme = (AppTheme)value;
            }
        }
    }

    /// <summary>
    /// Gets or sets the close action.
    /// </summary>
    public Action? CloseAction { get; set; }

    /// <summary>
    /// Initializes a new instance of the SettingsViewModel class.
    /// </summary>
    public SettingsViewModel()
    {
        // DispatcherTimer ticks on the UI thread, so the raised events reach subscribers on that
        // thread.
        _statusUpdateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(15)
        };
        _statusUpdateTimer.Tick += OnStatusUpdateTimerTick;
        // A running DispatcherTimer stays referenced by the dispatcher. Until StopTimers is
        // called, it keeps this view model alive and keeps raising events.
        _statusUpdateTimer.Start();

        // Usage data is requested less often than sync status, every minute instead of every 15
        // seconds.
        _usageUpdateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(1)
        };
        _usageUpdateTimer.Tick += OnUsageUpdateTimerTick;
        _usageUpdateTimer.Start();

        // Request initial usage data once the constructor has returned, so the handlers attached
        // after it hear the request.
        Dispatcher.CurrentDispatcher.BeginInvoke(() => UsageDataRequested?.Invoke(this, EventArgs.Empty));
    }

    private void OnStatusUpdateTimerTick(object? sender, EventArgs e)
    {
        SyncStatusUpdateRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnUsageUpdateTimerTick(object? sender, EventArgs e)
    {
        UsageDataRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stops all update timers.
    /// </summary>
    public void StopTimers()
    {
        // Timers stopped here are never restarted by this class.
        _statusUpdateTimer.Stop();
        _usageUpdateTimer.Stop();
    }

    /// <summary>
    /// Reverts a toggle to its original state (used when confirmation is cancelled).
    /// </summary>
    public void RevertToggle(string toggleName)
    {
        // The flag stops the property-changed handlers from reacting to the values set below, so a
        // revert neither raises another confirmation request nor reports the toggle as turned off.
        _isRevertingToggle = true;
        switch (toggleName)
        {
            case "DeleteServerCopy":
                // Only turning a toggle on asks for confirmation, so a cancelled confirmation
                // always returns the toggle to false.
                DeleteServerCopy = false;
                break;
            case "BiDirectionalSync":
                BiDirectionalSync = false;
                break;
        }
        // The flag is cleared right after the assignments because the generated setters call the
        // change handlers synchronously.
        _isRevertingToggle = false;
    }

    /// <summary>
    /// Called when a toggle is confirmed by the user.
    /// </summary>
    public void ConfirmToggle(string toggleName)
    {
        // An unknown toggle name is ignored, so nothing is reported.
        switch (toggleName)
        {
            case "DeleteServerCopy":
                DeleteServerCopyChanged?.Invoke(this, true);
                break;
            case "BiDirectionalSync":
                BiDirectionalSyncChanged?.Invoke(this, true);
                break;
        }
    }

    /// <summary>
    /// Called when DeleteServerCopy property changes.
    /// </summary>
    partial void OnDeleteServerCopyChanged(bool value)
    {
        if (_isRevertingToggle)
            return;

        // The property is already true when confirmation is requested. It stays true until the
        // handler calls ConfirmToggle, which raises DeleteServerCopyChanged, or RevertToggle,
        // which sets it back to false without raising anything.
        if (value)
        {
            // Requesting to turn ON - ask for confirmation
            ToggleConfirmationRequested?.Invoke(this, new ToggleConfirmationEventArgs(
                "DeleteServerCopy",
                "Turn On Delete Cloud Copy?",
                "When this is on, deleting a file from your FenreRel folder will also delete its copy from your cloud Vault. Turn this on only if you want deletions to affect both places.",
                "I understand and want deletions to remove the cloud copy.",
                "Turn On Delete Cloud Copy"));
        }
        else
        {
            // Turning OFF - no confirmation needed
            DeleteServerCopyChanged?.Invoke(this, value);
        }
    }

    /// <summary>
    /// Called when BiDirectionalSync property changes.
    /// </summary>
    partial void OnBiDirectionalSyncChanged(bool value)
    {
        if (_isRevertingToggle)
            return;

        // The same rule as DeleteServerCopy applies. The value is already true, and
        // BiDirectionalSyncChanged(true) is raised only from ConfirmToggle.
        if (value)
        {
            // Requesting to turn ON - ask for confirmation
            ToggleConfirmationRequested?.Invoke(this, new ToggleConfirmationEventArgs(
                "BiDirectionalSync",
                "Enable Bi-directional Sync?",
                "Vault Sync will download files to this computer and upload local changes back to your Vault. Local copies stored on this computer are not encrypted by GalmeLix. Turn this on only if you understand the security risk.",
                "I understand the risk and want to enable\nBi-directional Sync.",
                "Enable Bi-directional Sync"));
        }
        else
        {
            // Turning OFF - no confirmation needed
            BiDirectionalSyncChanged?.Invoke(this, value);
        }
    }

    /// <summary>
    /// Called when ConflictResolution property changes.
    /// </summary>
    partial void OnConflictResolutionChanged(ConflictResolutionStrategy value)
    {
        // The generated setter skips equal values, so this is raised only on an actual change.
        ConflictPolicyChanged?.Invoke(this, value);
    }

    /// <summary>
    /// Called when CurrentTheme property changes - notifies main window to apply theme.
    /// </summary>
    partial void OnCurrentThemeChanged(AppTheme value)
    {
        // Setting the same theme again raises nothing. ThemeChanged fires only when the value
        // differs.
        ThemeChanged?.Invoke(this, value);
    }

    /// <summary>
    /// The command is enabled only when signed in and not already syncing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSyncNow))]
    private void SyncNow()
    {
        SyncNowClicked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Pause also serves as Resume, so it stays enabled while paused even if IsSyncing is false.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPauseResume))]
    private void Pause()
    {
        PauseClicked?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand(CanExecute = nameof(CanStop))]
    private void Stop()
    {
        StopClicked?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Reset()
    {
        ResetClicked?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Logout()
    {
        LogoutClicked?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ViewLogs()
    {
        ViewLogsClicked?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ClearLogs()
    {
        ClearLogsClicked?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Close()
    {
        // Timers are stopped before CloseAction so no tick is raised while the view closes.
        StopTimers();
        CloseAction?.Invoke();
    }
}
