/*
 * Per-test environment for the sync integration tests. It starts a VaultServer app on a free local
 * port and points ApiClient's global configuration and AppInfo's vault path at it and at a fresh
 * temp folder. It then signs in through the server's redirect to get a token. Tests use the
 * harness's own ApiClient to act on the cloud as another device, and controllers from
 * CreateController as the program under test. Because setup writes process-wide state
 * (XDG_DATA_HOME, AppInfo.VaultDocumentPath, ApiClient.CurrentEnvironmentConfig), the assembly
 * attribute turns off parallel test runs. DisposeAsync stops each controller it created, then the
 * server, then deletes the folder.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using VaultServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenreRel.Tests;

/// <summary>
/// One test's world: its own vault folder, its own settings and cache folder, a Vault stand-in on
/// 127.0.0.1, and a signed-in client standing for another device on the same account.
/// </summary>
public sealed class SyncHarness : IAsyncDisposable
{
    /// <summary>
    /// Kept so DisposeAsync can stop and dispose it.
    /// </summary>
    private readonly WebApplication _server;
    /// <summary>
    /// Every controller made by CreateController, so DisposeAsync can stop it even if the test
    /// never does.
    /// </summary>
    private readonly List<SyncController> _controllers = new();

    public string Root { get; }
    public string VaultPath { get; }
    public string BaseUrl { get; }
    public string Token { get; }
    public ApiClient Cloud { get; }
    public AppSettings Settings { get; }

    /// <summary>
    /// LocalApplicationData follows XDG_DATA_HOME here; a folder of the run's own keeps the user's
    /// settings, log and cache out of reach of tests that build no harness.
    /// </summary>
    [ModuleInitializer]
    internal static void UseOwnDataFolder() => UseDataFolder(Path.Combine(Path.GetTempPath(), "fenrerel-tests", "data"));

    /// <summary>
    /// Sets XDG_DATA_HOME for the whole process; each harness calls this again with its own folder,
    /// so the most recently started harness decides.
    /// </summary>
    private static void UseDataFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }

    private SyncHarness(WebApplication server, string root, string baseUrl, string token)
    {
        _server = server;
        Root = root;
        VaultPath = Path.Combine(root, "vault");
        BaseUrl = baseUrl;
        Token = token;
        Cloud = new ApiClient(token);
        // Both sync directions are enabled, and connectivity checks go to the same local server.
        Settings = new AppSettings { ServerUrl = baseUrl, ConnectivityCheckUrl = baseUrl, BiDirectionalSync = true };
    }

    public static async Task<SyncHarness> StartAsync()
    {
        // A new GUID folder per test, so no two tests share vault, data or upload files.
        var root = Path.Combine(Path.GetTempPath(), "fenrerel-tests", Guid.NewGuid().ToString("N"));
        UseDataFolder(Path.Combine(root, "data"));
        Directory.CreateDirectory(Path.Combine(root, "vault"));
        Directory.CreateDirectory(Path.Combine(root, "elsewhere"));
        // The same folder as VaultPath, which LocalPath resolves against.
        AppInfo.VaultDocumentPath = Path.Combine(root, "vault");

        // Port 0 lets the operating system pick a free port; the address actually bound is read
        // from Urls after the start.
        var server = VaultApp.Create(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        var baseUrl = server.Urls.First();
        // Process-wide configuration, overwritten by every harness, which is why tests must not
        // run in parallel.
        ApiClient.CurrentEnvironmentConfig = new ApiClient.EnvironmentConfig { BaseUrl = baseUrl, ApiKey = "test-key" };
        return new SyncHarness(server, root, baseUrl, await SignInAsync(baseUrl));
    }

    /// <summary>
    /// The stand-in's sign-in page redirects to return_to with the token in the query.
    /// </summary>
    public static async Task<string> SignInAsync(string baseUrl)
    {
        // Redirects are not followed, so the token can be read from the Location header of the
        // first response.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await http.GetAsync($"{baseUrl}/account/sign-in?return_to=http://localhost/callback");
        // A response without a Location header throws here and fails the setup.
        var query = System.Web.HttpUtility.ParseQueryString(response.Headers.Location!.Query);
        return query["token"]!;
    }

    /// <summary>
    /// The program's own start: new SyncController(api, settings), with a quick event rate.
    /// </summary>
    public SyncController CreateController()
    {
        // Gets its own ApiClient on the shared token, separate from the one in Cloud.
        var controller = new SyncController(new ApiClient(Token), Settings, 20);
        _controllers.Add(controller);
        return controller;
    }

    public async Task<SyncController> StartControllerAsync()
    {
        var controller = CreateController();
        await controller.StartAsync();
        return controller;
    }

    /// <summary>
    /// Maps a cloud path into the vault; the leading slash is trimmed so Path.Combine does not
    /// treat it as rooted, e.g. "/Novel/draft.fdx" becomes VaultPath/Novel/draft.fdx.
    /// </summary>
    public string LocalPath(string cloudPath) => Path.Combine(VaultPath, cloudPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));

    public string WriteLocal(string cloudPath, string content, DateTime? lastWriteUtc = null)
    {
        var path = LocalPath(cloudPath);
        // Creates any parent folders, so nested paths such as /Novel/draft.fdx can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        // The time is set after writing, because writing the file resets it.
        if (lastWriteUtc.HasValue)
            File.SetLastWriteTimeUtc(path, lastWriteUtc.Value);
        return path;
    }

    /// <summary>
    /// Uploads from another device: a file outside the vault folder with the given time.
    /// </summary>
    public async Task<CloudFile> UploadToCloudAsync(string name, string content, string? parentId = null, DateTime? lastWriteUtc = null)
    {
        // A file with the same name overwrites an earlier one in elsewhere, which is harmless
        // because each is uploaded before the method returns.
        var path = Path.Combine(Root, "elsewhere", name);
        File.WriteAllText(path, content);
        // Defaults to ten minutes ago, so edits made locally during the test are newer.
        File.SetLastWriteTimeUtc(path, lastWriteUtc ?? DateTime.UtcNow.AddMinutes(-10));
        var response = await Cloud.UploadFileAsync(path, parentId);
        Assert.True(response.IsSuccess, response.ErrorMessage);
        // Returns the last listed file with this name and parent.
        return (await CloudFilesAsync()).Last(f => f.Name == name && f.ParentId == parentId);
    }

    public async Task<CloudProject> CreateCloudProjectAsync(string title, string? parentId = null)
    {
        var response = await Cloud.CreateProjectAsync(title, parentId);
        Assert.True(response.IsSuccess, response.ErrorMessage);
        return response.Data!;
    }

    /// <summary>
    /// Data! assumes success; a failed call leaves Data null and throws on .Files.
    /// </summary>
    public async Task<List<CloudFile>> CloudFilesAsync() => (await Cloud.ListFilesAsync(null)).Data!.Files;

    public async Task<List<CloudProject>> CloudProjectsAsync() => (await Cloud.ListProjectsAsync(null)).Data!.Projects;

    public async Task<string> CloudContentAsync(CloudFile file)
    {
        // A new GUID file name for each download, so repeated reads never collide with each other
        // or with upload sources.
        var path = Path.Combine(Root, "elsewhere", Guid.NewGuid().ToString("N"));
        var response = await Cloud.DownloadFileAsync(file, path);
        Assert.True(response.IsSuccess, response.ErrorMessage);
        return File.ReadAllText(path);
    }

    /// <summary>
    /// Wraps a synchronous check as a completed task for the polling overload below.
    /// </summary>
    public static async Task WaitUntilAsync(Func<bool> condition, string what, int timeoutMs = 20000)
        => await WaitUntilAsync(() => Task.FromResult(condition()), what, timeoutMs);

    public static async Task WaitUntilAsync(Func<Task<bool>> condition, string what, int timeoutMs = 20000)
    {
        // The deadline is checked only after a failed check, so the condition always runs at least
        // once; the default of 20000 ms gives up after 20 s.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!await condition())
        {
            // Assert.Fail throws, which ends the loop; until then the condition is retried every
            // 100 ms.
            if (DateTime.UtcNow > deadline)
                Assert.Fail("Timed out waiting for: " + what);
            await Task.Delay(100);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Each controller is stopped and its watcher disposed before the server shuts down.
        foreach (var controller in _controllers)
        {
            controller.Stop();
            controller.FileWatcher.Dispose();
        }
        await _server.StopAsync();
        await _server.DisposeAsync();
        // A file still held open makes the delete throw IOException, and the folder is then left
        // under the temp path.
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }
}
