using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace FenreRel.Wpf.ViewModels;

/// <summary>
/// View model for the sign-in prompt shown on first launch
/// </summary>
public partial class SignInPromptViewModel : Base.ViewModelBase
{
    [ObservableProperty]
    private string _title = "Sign In to Start Syncing";

    [ObservableProperty]
    private string _message = "Vault Sync is installed, but you're not signed in yet. Sign in to connect to your cloud Vault and start syncing.";

    [ObservableProperty]
    private bool? _dialogResult;

    /// <summary>
    /// Stays null until the view assigns it; without it the commands set DialogResult but never
    /// close the window.
    /// </summary>
    public Action? CloseAction { get; set; }

    /// <summary>
    /// Command to open sign-in browser
    /// </summary>
    [RelayCommand]
    private void SignIn()
    {
        // DialogResult is set before CloseAction runs, so whoever closes the window can already
        // read true.
        DialogResult = true;
        CloseAction?.Invoke();
    }

    /// <summary>
    /// Command to dismiss the prompt
    /// </summary>
    [RelayCommand]
    private void Dismiss()
    {
        // False separates an explicit dismissal from closing without a command, which leaves
        // DialogResult null.
        DialogResult = false;
        CloseAction?.Invoke();
    }
}
