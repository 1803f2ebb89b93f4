using System.Windows;
using FenreRel.Wpf.ViewModels;

namespace FenreRel.Wpf.Views;

public partial class DeleteConfirmationWindow : Window
{
    public DeleteConfirmationWindow(DeleteConfirmationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseAction = Close;
    }
}
