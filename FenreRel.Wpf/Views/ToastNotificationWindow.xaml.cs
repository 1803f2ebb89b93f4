using System.Windows;
using System.Windows.Threading;
using FenreRel.Wpf.ViewModels;

namespace FenreRel.Wpf.Views;

/// <summary>
/// Shows at the bottom right of the work area and closes by itself after a few seconds.
/// </summary>
public partial class ToastNotificationWindow : Window
{
    private readonly DispatcherTimer _closeTimer = new() { Interval = TimeSpan.FromSeconds(6) };

    public ToastNotificationWindow(ToastNotificationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseAction = Close;
        _closeTimer.Tick += (_, _) => Close();
        Loaded += (_, _) =>
        {
            Left = SystemParameters.WorkArea.Right - ActualWidth - 12;
            Top = SystemParameters.WorkArea.Bottom - ActualHeight - 12;
            _closeTimer.Start();
        };
        Closed += (_, _) => _closeTimer.Stop();
    }
}
