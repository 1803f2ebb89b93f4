using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LogLevel = FenreRel.ActivityLogLevel;
using FenreRel.Wpf.ViewModels.Base;

namespace FenreRel.Wpf.ViewModels;

/// <summary>
/// Represents a log entry in the recent activity view.
/// </summary>
public class ActivityEntry
{
    /// <summary>Gets the timestamp of the entry.</summary>
    public DateTime Timestamp { get; }

    /// <summary>Gets the log level.</summary>
    public LogLevel Level { get; }

    /// <summary>Gets the log message.</summary>
    public string Message { get; }

    /// <summary>Gets the color code for the log level.</summary>
    public string LevelColor => Level switch
    {
        LogLevel.Error => "#EF4444",   // ErrorColor
        LogLevel.Warning => "#F59E0B", // WarningColor
        LogLevel.Success => "#22C55E", // SuccessColor
        LogLevel.Info => "#6B7280",    // MutedColor
        LogLevel.Debug => "#9CA3AF",   // LightMutedColor
        _ => "#6B7280"
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="ActivityEntry"/> class.
    /// </summary>
    public ActivityEntry(DateTime timestamp, LogLevel level, string message)
    {
        Timestamp = timestamp;
        Level = level;
        Message = message;
    }
}

/// <summary>
/// ViewModel for the Recent Activity window.
/// Displays log entries with ability to clear and save.
/// </summary>
public partial class RecentActivityViewModel : ViewModelBase
{
    /// <summary>
    /// Gets the maximum number of entries to keep.
    /// </summary>
    public static int MaxEntries => ActivityLog.MaxEntries;

    /// <summary>
    /// Gets or sets the action to close the window.
    /// </summary>
    public Action? CloseAction { get; set; }

    /// <summary>
    /// Gets or sets the function to show file save dialog.
    /// </summary>
    public Func<string, string?>? ShowSaveDialogFunc { get; set; }

    /// <summary>
    /// Gets or sets the function to show confirmation dialog.
    /// </summary>
    public Func<string, string, bool>? ShowConfirmationFunc { get; set; }

    /// <summary>
    /// Gets or sets the action to show a message.
    /// </summary>
    public Action<string, string>? ShowMessageAction { get; set; }

    /// <summary>
    /// Gets or sets the collection of activity entries.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ActivityEntry> _entries = new();

    /// <summary>
    /// Gets or sets the status text showing entry count.
    /// </summary>
    [ObservableProperty]
    private string _statusText = "Total entries: 0";

    /// <summary>
    /// Design-time / no-arg constructor.
    /// </summary>
    public RecentActivityViewModel()
    {
    }

    /// <summary>
    /// Loads entries from the logging service.
    /// </summary>
    public void LoadEntries(IList<ActivityEntry> entries)
    {
        // Keep only the last MaxEntries
        var toDisplay = entries.Count > MaxEntries 
            ? entries.Skip(entries.Count - MaxEntries).ToList() 
            : (IList<ActivityEntry>)entries;

        // A new collection replaces the old one, so bindings to Entries are re-pointed rather than
        // receiving thousands of Add notifications. When the input was not over the cap, the
        // caller's list is copied, not held.
        Entries = new ObservableCollection<ActivityEntry>(toDisplay);
        UpdateStatus();
    }

    /// <summary>
    /// Adds a new entry to the log.
    /// </summary>
    public void AddEntry(DateTime timestamp, LogLevel level, string message)
    {
        // Only one item is added per call, so removing a single oldest entry keeps the count at
        // MaxEntries at most. For example, adding the 5001st entry drops index 0 and leaves 5000.
        Entries.Add(new ActivityEntry(timestamp, level, message));
        if (Entries.Count > MaxEntries)
        {
            Entries.RemoveAt(0);
        }
        UpdateStatus();
    }

    /// <summary>
    /// Clears all entries.
    /// </summary>
    public void ClearEntries()
    {
        // This empties the view only; the Clear command does not call it directly but raises
        // OnClearRequested so the owner decides what is cleared.
        Entries.Clear();
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // For example, with 120 entries this shows "Total entries: 120 (max: 5000)"; the initial
        // field text has no max part until the first update.
        StatusText = $"Total entries: {Entries.Count} (max: {MaxEntries})";
    }

    /// <summary>
    /// Clears the activity log.
    /// </summary>
    [RelayCommand]
    private void Clear()
    {
        // With no confirmation function attached the result is false, so nothing is cleared
        // without an explicit yes.
        var result = ShowConfirmationFunc?.Invoke("Clear Activity Log", "Are you sure you want to clear all activity log entries?") ?? false;
        if (result)
        {
            OnClearRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Saves the activity log to a file.
    /// </summary>
    [RelayCommand]
    private void Save()
    {
        // Local time to the second, for example a name ending _20240131_154502.txt; two saves in
        // the same second propose the same name.
        var defaultFileName = $"FenreRel_ActivityLog_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
        var filePath = ShowSaveDialogFunc?.Invoke(defaultFileName);
        // A null or empty path, from a cancelled dialog or no dialog function, raises no save
        // request.
        if (!string.IsNullOrEmpty(filePath))
        {
            OnSaveRequested?.Invoke(this, filePath);
        }
    }

    /// <summary>
    /// Closes the window.
    /// </summary>
    [RelayCommand]
    private void Close()
    {
        CloseAction?.Invoke();
    }

    /// <summary>
    /// Event raised when clear is requested.
    /// </summary>
    public event EventHandler? OnClearRequested;

    /// <summary>
    /// Event raised when save is requested with the file path.
    /// </summary>
    public event EventHandler<string>? OnSaveRequested;
}
