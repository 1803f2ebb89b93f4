/*
 * Backs a dialog that confirms deleting one file, with the warning text built from FileName.
 * Confirm can run only while UnderstandsDelete is true. Both commands set DialogResult before
 * invoking the view-supplied CloseAction.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenreRel.Wpf.ViewModels.Base;

namespace FenreRel.Wpf.ViewModels
{
    public partial class DeleteConfirmationViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string _fileName = string.Empty;

        [ObservableProperty]
        private bool _suppressWarning;

        /// <summary>
        /// Re-queries ConfirmCommand's CanExecute whenever this flag changes, so clearing it
        /// disables Confirm. It starts true, so Confirm is enabled at first.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
        private bool _understandsDelete = true;

        [ObservableProperty]
        private bool? _dialogResult;

        /// <summary>
        /// Reads FileName each time it is read.
        /// </summary>
        public string Message => $"Deleting this file ({FileName}) from your computer will also delete it from Vault. If it's shared, collaborators will lose access.\n\nThis action cannot be undone.";

        public Action? CloseAction { get; set; }

        public DeleteConfirmationViewModel(string fileName)
        {
            FileName = fileName;
        }

        public DeleteConfirmationViewModel()
        {
            FileName = "example.fdx";
        }

        private bool CanConfirm => UnderstandsDelete;

        [RelayCommand(CanExecute = nameof(CanConfirm))]
        private void Confirm()
        {
            DialogResult = true;
            // Runs after DialogResult is set, so the closer sees true.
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
