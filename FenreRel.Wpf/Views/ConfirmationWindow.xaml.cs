using System.Windows;
using FenreRel.Wpf.ViewModels;

namespace FenreRel.Wpf.Views;

public partial class ConfirmationWindow : Window
{
    public ConfirmationWindow(ConfirmationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseAction = Close;
    }
}
