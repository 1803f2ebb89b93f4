using System.Windows;
using FenreRel.Wpf.ViewModels;

namespace FenreRel.Wpf.Views;

public partial class RecentActivityWindow : Window
{
    public RecentActivityWindow(RecentActivityViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseAction = Close;
    }
}
