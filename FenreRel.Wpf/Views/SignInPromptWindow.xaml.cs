using System.Windows;
using FenreRel.Wpf.ViewModels;

namespace FenreRel.Wpf.Views;

public partial class SignInPromptWindow : Window
{
    public SignInPromptWindow(SignInPromptViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseAction = Close;
    }
}
