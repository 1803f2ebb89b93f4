/*
 * Checks for a working network by sending one GET to CheckUrl with a new HttpClient and a
 * five-second limit; a success status gives true, while a failing status or any thrown error gives
 * false.
 */
namespace FenreRel;

public class NetConnectionHelper
{
    /// <summary>
    /// The site asked; SyncController sets it from AppSettings.ConnectivityCheckUrl.
    /// </summary>
    public static string CheckUrl { get; set; } = "https://www.google.com";

    public static async Task<bool> CheckConnectivityAsync()
    {
        try
        {
            using var client = new HttpClient();
            // When this limit runs out, HttpClient throws TaskCanceledException, which the handler
            // below logs as a timeout.
            client.Timeout = TimeSpan.FromSeconds(5);

            var response = await client.GetAsync(CheckUrl);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            ActivityLog.LogDebug($"Network appears to be offline at {DateTime.Now.ToLocalTime()}");
            return false;
        }
        catch (TaskCanceledException)
        {
            ActivityLog.LogDebug($"Connection timed out at {DateTime.Now.ToLocalTime()}");
            return false;
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug("Check failed - " + ex.Message);
            return false;
        }
    }
}
