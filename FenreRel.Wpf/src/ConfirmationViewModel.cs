/*
 * Holds the title, message, button labels, icon choice and outcome of a yes/no dialog. The view
 * supplies CloseAction. The Confirm and Cancel commands each write true or false to DialogResult
 * before invoking CloseAction, so whatever closes the window can read the answer. IconType drives
 * three computed properties that map it to an icon name, a foreground colour and a background
 * colour.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenreRel.Wpf.ViewModels.Base;

namespace FenreRel.Wpf.ViewModels
{
    /// <summary>
    /// Selects the icon name and colours that the three switch properties return.
    /// </summary>
    public enum ConfirmationIconType
    {
        Question,
        Warning,
        Info,
        Error
    }

    public partial class ConfirmationViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string _title = "Confirm";

        [ObservableProperty]
        private string _message = string.Empty;

        [ObservableProperty]
        private string _confirmButtonText = "Yes";

        [ObservableProperty]
        private string _cancelButtonText = "No";

        /// <summary>
        /// These attributes also raise change notifications for IconKind, IconColor and
        /// IconBackgroundColor. Without them, bindings to those computed properties would not
        /// refresh when IconType changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IconKind))]
        [NotifyPropertyChangedFor(nameof(IconColor))]
        [NotifyPropertyChangedFor(nameof(IconBackgroundColor))]
        private ConfirmationIconType _iconType = ConfirmationIconType.Question;

        /// <summary>
        /// Stays null until Confirm or Cancel runs.
        /// </summary>
        [ObservableProperty]
        private bool? _dialogResult;

        /// <summary>
        /// A cast value outside the four members falls to the discard arm and gets the same look as
        /// Question.
        /// </summary>
        public string IconKind => IconType switch
        {
            ConfirmationIconType.Question => "HelpCircle",
            ConfirmationIconType.Warning => "AlertCircle",
            ConfirmationIconType.Info => "InformationCircle",
            ConfirmationIconType.Error => "CloseCircle",
            _ => "HelpCircle"
        };

        public string IconColor => IconType switch
        {
            ConfirmationIconType.Question => "#3B82F6",
            ConfirmationIconType.Warning => "#F59E0B",
            ConfirmationIconType.Info => "#3B82F6",
            ConfirmationIconType.Error => "#DC2626",
            _ => "#3B82F6"
        };

        public string IconBackgroundColor => IconType switch
        {
            ConfirmationIconType.Question => "#EFF6FF",
            ConfirmationIconType.Warning => "#FEF5F1",
            ConfirmationIconType.Info => "#EFF6FF",
            ConfirmationIconType.Error => "#FEF2F2",
            _ => "#EFF6FF"
        };

        /// <summary>
        /// If this is null, the commands only set DialogResult and nothing closes.
        /// </summary>
        public Action? CloseAction { get; set; }

        /// <summary>
        /// Keeps the field defaults: the title "Confirm", an empty message, "Yes" and "No" labels,
        /// and the Question icon.
        /// </summary>
        public ConfirmationViewModel()
        {
        }

        /// <summary>
        /// Assigning through the properties raises change notifications. The IconType setter also
        /// notifies the three icon properties.
        /// </summary>
        public ConfirmationViewModel(string title, string message, ConfirmationIconType iconType = ConfirmationIconType.Question)
        {
            Title = title;
            Message = message;
            IconType = iconType;
        }

        [RelayCommand]
        private void Confirm()
        {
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
}
