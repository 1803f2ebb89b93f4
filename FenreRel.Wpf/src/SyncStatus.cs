namespace FenreRel.Wpf.ViewModels;

/// <summary>
/// The state the settings window shows for sync.
/// </summary>
public enum SyncStatus
{
    Idle,
    Syncing,
    Monitoring,
    Paused,
    Error
}
