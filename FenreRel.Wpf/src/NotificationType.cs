namespace FenreRel.Wpf.ViewModels;

/// <summary>
/// The kind of a toast, which picks its icon and colour.
/// </summary>
public enum NotificationType
{
    Info,
    Success,
    Warning,
    Error
}
