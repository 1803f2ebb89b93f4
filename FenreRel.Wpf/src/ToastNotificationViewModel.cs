/*
 * Holds the title, message and severity shown in a toast, derives an icon name and hex color from
 * the severity, and closes the toast through a command that calls a callback set by the host.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace FenreRel.Wpf.ViewModels;

/// <summary>
/// Toast notification view model
/// </summary>
public partial class ToastNotificationViewModel : Base.ViewModelBase
{
    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private NotificationType _notificationType = NotificationType.Info;

    public Action? CloseAction { get; set; }

    public ToastNotificationViewModel()
    {
    }

    public ToastNotificationViewModel(string title, string message, NotificationType type)
    {
        Title = title;
        Message = message;
        NotificationType = type;
    }

    /// <summary>
    /// Recomputed from NotificationType on every read; any value outside the four named cases falls
    /// back to the Info icon.
    /// </summary>
    public string IconKind
    {
        get
        {
            return NotificationType switch
            {
                NotificationType.Info => "InformationCircle",
                NotificationType.Success => "CheckCircle",
                NotificationType.Warning => "AlertCircle",
                NotificationType.Error => "CloseCircle",
                _ => "InformationCircle"
            };
        }
    }

    /// <summary>
    /// Returns hex color strings, with the same Info fallback as IconKind for unlisted values.
    /// </summary>
    public string IconColor
    {
        get
        {
            return NotificationType switch
            {
                NotificationType.Info => "#3B82F6",    // Blue
                NotificationType.Success => "#22C55E", // Green
                NotificationType.Warning => "#F59E0B", // Orange/Yellow
                NotificationType.Error => "#EF4444",   // Red
                _ => "#3B82F6"
            };
        }
    }

    [RelayCommand]
    private void Close()
    {
        // Does nothing if no host has set CloseAction.
        CloseAction?.Invoke();
    }
}
