/*
 * Backs a confirmation dialog whose Confirm command stays disabled until the user ticks an
 * acknowledgement checkbox. Confirm and Cancel each set DialogResult to true or false and then
 * call a host-supplied CloseAction, so the host can read DialogResult after closing.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenreRel.Wpf.ViewModels.Base;

namespace FenreRel.Wpf.ViewModels;

/// <summary>
/// View model for toggle confirmation dialog
/// </summary>
public partial class ToggleConfirmationViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _title = "Confirm";

    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private string _checkboxText = string.Empty;

    [ObservableProperty]
    private string _confirmButtonText = "Enable";

    /// <summary>
    /// The attribute makes each change raise ConfirmCommand's CanExecuteChanged, so the button
    /// re-checks CanConfirm as the box is ticked or cleared.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool _isAcknowledged;

    [ObservableProperty]
    private bool? _dialogResult;

    public Action? CloseAction { get; set; }

    public ToggleConfirmationViewModel(
        string title,
        string message,
        string checkboxText,
        string confirmButtonText)
    {
        Title = title;
        Message = message;
        CheckboxText = checkboxText;
        ConfirmButtonText = confirmButtonText;
    }
    
    /// <summary>
    /// Default constructor for XAML designer
    /// </summary>
    public ToggleConfirmationViewModel()
    {
        // ConfirmButtonText is not set here and keeps its field default of Enable.
        Title = "Enable Setting";
        Message = "Are you sure you want to enable this setting?";
        CheckboxText = "I understand the consequences";
    }

    private bool CanConfirm => IsAcknowledged;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        // DialogResult is set before CloseAction runs, so the outcome is already in place when the
        // host closes the dialog.
        DialogResult = true;
        CloseAction?.Invoke();
    }

    [RelayCommand]
    private void Cancel()
    {
        DialogResult = false;
        CloseAction?.Invoke();
    }
}
