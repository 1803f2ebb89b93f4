/*
 * Holds the name of a toggle and the texts for its confirmation dialog as read-only strings set
 * once in the constructor.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenreRel;
using FenreRel.Wpf.ViewModels.Base;

namespace FenreRel.Wpf.ViewModels;

/// <summary>
/// Event args for toggle confirmation dialog.
/// </summary>
public class ToggleConfirmationEventArgs : EventArgs
{
    public string ToggleName { get; }
    public string Title { get; }
    public string Message { get; }
    public string CheckboxText { get; }
    public string ConfirmButtonText { get; }

    /// <summary>
    /// Stores each argument as given, with no null or empty check, so a null passes straight
    /// through to readers.
    /// </summary>
    public ToggleConfirmationEventArgs(string toggleName, string title, string message, string checkboxText, string confirmButtonText)
    {
        ToggleName = toggleName;
        Title = title;
        Message = message;
        CheckboxText = checkboxText;
        ConfirmButtonText = confirmButtonText;
    }
}
