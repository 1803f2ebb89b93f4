using System.IO;
using System.Windows;
using FenreRel.Wpf.ViewModels;
using Microsoft.Web.WebView2.Core;

namespace FenreRel.Wpf.Views;

/// <summary>
/// Hosts the Vault's sign-in page. Tokens are taken from the redirect URI, else from the page's
/// localStorage, else from its cookies.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly LoginViewModel _viewModel;

    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
        viewModel.CloseAction = () => Dispatcher.BeginInvoke(Close);
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.AppDisplayName, "WebView2");
        await WebView.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, userDataFolder));
        var core = WebView.CoreWebView2;
        core.AddWebResourceRequestedFilter(ApiClient.CurrentEnvironmentConfig.BaseUrl + "/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, args) => args.Request.Headers.SetHeader("X-Api-Key", LoginViewModel.XApiKey);
        core.DocumentTitleChanged += (_, _) => _viewModel.UpdateTitle(core.DocumentTitle);
        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        _viewModel.SetLoading(true);
        core.Navigate(LoginViewModel.LoginUrl);
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (e.Uri.StartsWith(LoginViewModel.AuthRedirectUri, StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            _viewModel.HandleRedirectUri(e.Uri);
            return;
        }
        _viewModel.SetLoading(true);
    }

    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        _viewModel.SetLoading(false);
        if (_viewModel.IsAuthenticationSuccessful)
            return;

        var core = WebView.CoreWebView2;
        if (await _viewModel.TryExtractTokensFromLocalStorageAsync(core.ExecuteScriptAsync))
            return;

        var cookies = await core.CookieManager.GetCookiesAsync(ApiClient.CurrentEnvironmentConfig.BaseUrl);
        string Cookie(params string[] names) => cookies.FirstOrDefault(c => names.Contains(c.Name, StringComparer.OrdinalIgnoreCase))?.Value ?? string.Empty;
        _viewModel.SetTokensFromCookies(Cookie("token", "access_token"), Cookie("refresh_token", "refreshToken"));
    }
}
