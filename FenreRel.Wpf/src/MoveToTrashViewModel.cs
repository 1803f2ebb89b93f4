using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenreRel.Wpf.ViewModels.Base;

namespace FenreRel.Wpf.ViewModels;

/// <summary>
/// ViewModel for the move to trash confirmation dialog.
/// Fully MVVM-compliant with observable properties and commands.
/// </summary>
public partial class MoveToTrashViewModel : ViewModelBase
{
    /// <summary>
    /// True if the item is a folder.
    /// </summary>
    [ObservableProperty]
    private bool _isFolder;

    /// <summary>
    /// True when the user confirmed the action, false when cancelled.
    /// </summary>
    [ObservableProperty]
    private bool? _dialogResult;

    /// <summary>
    /// Gets the message to display.
    /// </summary>
    public string Message => IsFolder
        ? $"Are you sure you want to move the folder '{ItemName}' and all its contents to trash?"
        : $"Are you sure you want to move '{ItemName}' to trash?";

    /// <summary>
    /// Gets the subtitle text.
    /// </summary>
    public string Subtitle => "You can restore it from the Trash tab later.";

    /// <summary>
    /// Gets or sets the action to close the dialog.
    /// </summary>
    public Action? CloseAction { get; set; }

    /// <summary>
    /// The name of the item to move to trash.
    /// </summary>
    [ObservableProperty]
    private string _itemName = string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="MoveToTrashViewModel"/> class.
    /// </summary>
    /// <param name="itemName">The name of the item to move to trash.</param>
    /// <param name="isFolder">True if the item is a folder.</param>
    public MoveToTrashViewModel(string itemName, bool isFolder)
    {
        // Message is a computed property and is not re-notified when ItemName or IsFolder change,
        // so bindings only see the values set here.
        ItemName = itemName;
        IsFolder = isFolder;
    }

    /// <summary>
    /// Design-time / no-arg constructor.
    /// </summary>
    public MoveToTrashViewModel()
    {
        // Design-time sample values, so the designer shows the file form of Message rather than
        // the folder form.
        ItemName = "example.fdx";
        IsFolder = false;
    }

    /// <summary>
    /// Confirms moving the item to trash.
    /// </summary>
    [RelayCommand]
    private void Confirm()
    {
        // Set before closing so whoever runs CloseAction can already read the choice; if
        // CloseAction is unset the result is stored but no dialog closes.
        DialogResult = true;
        CloseAction?.Invoke();
    }

    /// <summary>
    /// Cancels the operation.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        // Cancel records false explicitly, so false means the user declined, while null means
        // neither command ran.
        DialogResult = false;
        CloseAction?.Invoke();
    }
}
