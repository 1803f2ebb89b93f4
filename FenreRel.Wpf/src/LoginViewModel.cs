using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenreRel.Wpf.ViewModels.Base;

namespace FenreRel.Wpf.ViewModels
{
    /// <summary>
    /// Event arguments for authentication completed event.
    /// </summary>
    public class AuthenticationCompletedEventArgs : EventArgs
    {
        public string AuthToken { get; }
        public string RefreshToken { get; }

        public AuthenticationCompletedEventArgs(string authToken, string refreshToken)
        {
            AuthToken = authToken;
            RefreshToken = refreshToken;
        }
    }

    /// <summary>
    /// ViewModel for the login window.
    /// </summary>
    public partial class LoginViewModel : ViewModelBase
    {
        /// <summary>
        /// Must match the return_to value in LoginUrl and the address HandleRedirectUri is given,
        /// or the tokens in the redirect are never read.
        /// </summary>
        private const string RedirectUri = "vaultagent://auth/callback";
        private const string LoginPath = "/account/sign-in";
        private const string DashboardPath = "/vault";
        private const string OnBoardPath = "/onboard/Initial";

        [ObservableProperty]
        private string _windowTitle = "Sign-in";

        [ObservableProperty]
        private bool _isLoading;

        /// <summary>
        /// Gets the redirect URI used for authentication.
        /// </summary>
        public static string AuthRedirectUri => RedirectUri;

        /// <summary>
        /// Gets the X-Api-Key to be used for HTTP requests.
        /// </summary>
        public static string XApiKey => ApiClient.CurrentEnvironmentConfig.ApiKey;

        /// <summary>
        /// Gets the login URL with the redirect parameter.
        /// </summary>
        public static string LoginUrl => $"{ApiClient.CurrentEnvironmentConfig.BaseUrl}{LoginPath}?return_to={RedirectUri}";

        /// <summary>
        /// Gets the dashboard URL.
        /// </summary>
        public static string DashboardUrl => $"{ApiClient.CurrentEnvironmentConfig.BaseUrl}{DashboardPath}";

        public static string OnBoardUrl => $"{ApiClient.CurrentEnvironmentConfig.BaseUrl}{OnBoardPath}";

        /// <summary>
        /// Gets the auth token received from the login.
        /// </summary>
        public string? AuthToken { get; private set; }

        /// <summary>
        /// Gets the refresh token received from the login.
        /// </summary>
        public string? RefreshToken { get; private set; }

        /// <summary>
        /// Gets whether authentication was successful.
        /// </summary>
        public bool IsAuthenticationSuccessful { get; private set; }

        /// <summary>
        /// Gets or sets the close action.
        /// </summary>
        public Action? CloseAction { get; set; }

        /// <summary>
        /// Gets or sets the action to show an error message.
        /// </summary>
        public Action<string, string>? ShowErrorAction { get; set; }

        /// <summary>
        /// Occurs when authentication completes.
        /// </summary>
        public event EventHandler<AuthenticationCompletedEventArgs>? AuthenticationCompleted;

        public LoginViewModel()
        {
        }

        /// <summary>
        /// Executes JavaScript in the WebView to check localStorage for tokens.
        /// </summary>
        public async Task<bool> TryExtractTokensFromLocalStorageAsync(Func<string, Task<string>> executeScriptFunc)
        {
            // Any failure, including a script error or JSON that is not string-to-string, is
            // logged and reported as false rather than thrown.
            try
            {
                // Check for common token keys
                string result = await executeScriptFunc(@"
                (function() {
                    try {
                        const token = localStorage.getItem('token') || localStorage.getItem('access_token') || localStorage.getItem('authToken');
                        const refreshToken = localStorage.getItem('refresh_token') || localStorage.getItem('refreshToken');
                        const identityToken = localStorage.getItem('identity_token') || localStorage.getItem('identityToken');

                        if (token) {
                            return JSON.stringify({
                                token: token,
                                refreshToken: refreshToken,
                                identityToken: identityToken
                            });
                        }
                        return null;
                    } catch (e) {
                        return null;
                    }
                })();
            ");

                // The script host hands back the script's return value as JSON, so a missing token
                // arrives as the text "null" rather than an empty string.
                if (string.IsNullOrEmpty(result) || result == "null")
                {
                    ActivityLog.LogDebug("No tokens found in localStorage.");
                    return false;
                }

                // Parse the JSON result. The script returns a JSON string, which the host encodes
                // once more, so the outer string is unwrapped first.
                var tokens = JsonSerializer.Deserialize<Dictionary<string, string>>(JsonSerializer.Deserialize<string>(result)!);

                if (tokens != null && tokens.TryGetValue("token", out string? token) && !string.IsNullOrEmpty(token))
                {
                    AuthToken = token;
                    // A missing refresh token is allowed; RefreshToken then becomes null while
                    // sign-in still counts as successful.
                    tokens.TryGetValue("refreshToken", out string? refreshToken);
                    RefreshToken = refreshToken;
                    IsAuthenticationSuccessful = true;
                    ActivityLog.LogSuccess("Authentication tokens extracted from localStorage.");
                    // The event is raised only after AuthToken, RefreshToken and the success flag
                    // are set, so handlers read a consistent state.
                    var eventArgs = new AuthenticationCompletedEventArgs(AuthToken, RefreshToken);
                    AuthenticationCompleted?.Invoke(this, eventArgs);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                ActivityLog.LogError($"Error extracting tokens from localStorage: {ex.Message}");
                ActivityLog.LogDebug($"localStorage extraction exception: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Sets tokens from cookies.
        /// </summary>
        public bool SetTokensFromCookies(string accessToken, string refreshToken)
        {
            // An empty access token is refused without changing any state or raising the event; an
            // empty refresh token is accepted.
            if (string.IsNullOrEmpty(accessToken))
            {
                return false;
            }

            AuthToken = accessToken;
            RefreshToken = refreshToken;
            IsAuthenticationSuccessful = true;

            // Raise the authentication completed event
            var eventArgs = new AuthenticationCompletedEventArgs(AuthToken, RefreshToken);
            AuthenticationCompleted?.Invoke(this, eventArgs);

            return true;
        }

        /// <summary>
        /// Handles redirect URI navigation. Returns true if tokens were found.
        /// </summary>
        public bool HandleRedirectUri(string uri)
        {
            try
            {
                var uriObj = new Uri(uri);
                var queryParams = ParseQueryString(uriObj.Query);
                // The query is checked first, and "token" wins over "access_token" when both are
                // present.
                AuthToken = GetQueryValue(queryParams, "token") ?? GetQueryValue(queryParams, "access_token");
                RefreshToken = GetQueryValue(queryParams, "refresh_token");

                // Check fragment as well
                if (string.IsNullOrEmpty(AuthToken) && !string.IsNullOrEmpty(uriObj.Fragment))
                {
                    var fragmentParams = ParseQueryString(uriObj.Fragment.TrimStart('#'));
                    AuthToken = GetQueryValue(fragmentParams, "token") ?? GetQueryValue(fragmentParams, "access_token");
                    RefreshToken = GetQueryValue(fragmentParams, "refresh_token");
                }
                ActivityLog.LogDebug($"Tokens processed from login");

                if (!string.IsNullOrEmpty(AuthToken))
                {
                    IsAuthenticationSuccessful = true;

                    // Raise the authentication completed event
                    var eventArgs = new AuthenticationCompletedEventArgs(AuthToken, RefreshToken);
                    AuthenticationCompleted?.Invoke(this, eventArgs);

                    return true;
                }

                // Thrown so the missing-token case goes through the same error path as a malformed
                // address, which the Uri constructor also throws for.
                throw new Exception("Token not received.");

            }
            catch (Exception ex)
            {
                // Failures are shown to the user and returned as false; the method never lets an
                // exception escape.
                ShowErrorAction?.Invoke("Authentication Error", $"Authentication failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Updates the window title based on document title.
        /// </summary>
        public void UpdateTitle(string? documentTitle)
        {
            if (!string.IsNullOrEmpty(documentTitle))
            {
                // An empty or null title leaves the current window title unchanged.
                WindowTitle = documentTitle + " - Cloud";
            }
        }

        /// <summary>
        /// Sets the loading state.
        /// </summary>
        public void SetLoading(bool loading)
        {
            IsLoading = loading;
            if (loading)
            {
                // Turning loading off does not restore the title; a later UpdateTitle call has to
                // replace it.
                WindowTitle = "Sign-in - Loading...";
            }
        }

        /// <summary>
        /// Closes the login window.
        /// </summary>
        [RelayCommand]
        private void Close()
        {
            CloseAction?.Invoke();
        }

        /// <summary>
        /// Parses a query string into a dictionary.
        /// </summary>
        private static Dictionary<string, string> ParseQueryString(string queryString)
        {
            // Keys match regardless of case, so "Token" and "token" are the same parameter; a
            // repeated key keeps its last value.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(queryString))
                return result;

            // Remove leading '?' if present
            if (queryString.StartsWith("?"))
                queryString = queryString.Substring(1);

            // Split into key-value pairs
            var pairs = queryString.Split('&');
            foreach (var pair in pairs)
            {
                // Splits on the first '=' only, so "a=b=c" gives key "a" and value "b=c"; pairs
                // with no '=' are dropped.
                var keyValue = pair.Split('=', 2);
                if (keyValue.Length == 2)
                {
                    // Unescaping happens after splitting, so encoded '&' or '=' inside a value
                    // does not break the pair apart.
                    var key = Uri.UnescapeDataString(keyValue[0]);
                    var value = Uri.UnescapeDataString(keyValue[1]);
                    result[key] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Gets a value from the query parameters dictionary.
        /// </summary>
        private static string? GetQueryValue(Dictionary<string, string> queryParams, string key)
        {
            return queryParams.TryGetValue(key, out var value) ? value : null;
        }
    }
}
