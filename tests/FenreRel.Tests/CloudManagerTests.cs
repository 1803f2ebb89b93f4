/*
 * Exercises CloudFileManager and CloudProjectManager directly against a SyncHarness server,
 * without the sync controller. Each test starts its own harness and builds a linked pair of
 * managers through Managers. It seeds cloud state through the harness, then checks the managers'
 * results, their in-memory caches and what a newly built manager loads back. The tests cover
 * upload and download round trips, renames with name history, trash and restore, counted upload
 * failures, cached usage, clearing of stored items, and client-error bookkeeping for list calls.
 */
namespace FenreRel.Tests;

/// <summary>
/// The cloud managers against the stand-in, as the engine calls them.
/// </summary>
public class CloudManagerTests
{
    /// <summary>
    /// Builds both managers over one ApiClient and links each to the other before returning them.
    /// When api is null, a client with the harness token is made, so passing a client is how a test
    /// swaps in other credentials.
    /// </summary>
    private static (CloudFileManager Files, CloudProjectManager Projects) Managers(SyncHarness h, ApiClient? api = null)
    {
        api ??= new ApiClient(h.Token);
        var files = new CloudFileManager(api);
        var projects = new CloudProjectManager(api, h.Settings);
        files.SetProjectManager(projects);
        projects.SetFileManager(files);
        return (files, projects);
    }

    /// <summary>
    /// Writes a file under the harness root's "elsewhere" folder, outside the vault, and sets its
    /// UTC write time, so a test controls both content and timestamp. File.WriteAllText does not
    /// create folders, so the "elsewhere" folder must already exist.
    /// </summary>
    private static string WriteElsewhere(SyncHarness h, string name, string content, DateTime time)
    {
        var path = Path.Combine(h.Root, "elsewhere", name);
        File.WriteAllText(path, content);
        File.SetLastWriteTimeUtc(path, time);
        return path;
    }

    [Fact]
    public async Task UploadThenDownloadRoundTripsBytesAndTime()
    {
        await using var h = await SyncHarness.StartAsync();
        var (files, _) = Managers(h);
        // The 42 extra ticks give the time a sub-second part, so the later equality check holds
        // only if the download keeps the write time at full tick precision.
        var time = new DateTime(2025, 12, 1, 8, 30, 0, DateTimeKind.Utc).AddTicks(42);
        var source = WriteElsewhere(h, "act1.fdx", "INT. HOUSE - NIGHT", time);

        Assert.True((await files.UploadAsync(source, null)).IsSuccess);
        var cloudFile = Assert.Single(files.GetAll());
        Assert.Equal(await LocalFileManager.CalculateChecksumAsync(source), cloudFile.Checksum);
        // Uploaded with a null project, the file sits at the root, so its full path is "/"
        // followed by its name.
        Assert.Equal("/act1.fdx", cloudFile.FullPath);

        // The "copy" folder is not made beforehand, and the download still succeeds, so
        // DownloadAsync has to create the missing parent folder.
        var target = Path.Combine(h.Root, "elsewhere", "copy", "act1.fdx");
        var download = await files.DownloadAsync(cloudFile, target);

        Assert.True(download.IsSuccess);
        Assert.Equal("INT. HOUSE - NIGHT", File.ReadAllText(target));
        Assert.Equal(time, File.GetLastWriteTimeUtc(target));
        // "INT. HOUSE - NIGHT" has 18 ASCII characters, so the downloaded size is 18 bytes.
        Assert.Equal(18, download.Data!.Size);
    }

    [Fact]
    public async Task RenameKeepsTheNameHistory()
    {
        await using var h = await SyncHarness.StartAsync();
        var (files, _) = Managers(h);
        await h.UploadToCloudAsync("first.txt", "x");
        // The file is uploaded through the harness rather than the manager, so it is listed first
        // to bring it into the manager's cache before FindById can see it.
        var file = Assert.Single(await files.ListAsync(true));

        Assert.True((await files.RenameAsync(file.Id, "second.txt")).IsSuccess);
        Assert.Equal("second.txt", files.FindById(file.Id)!.Name);

        var listed = Assert.Single(await files.ListAsync(true));
        // The history holds the old name and then the new one, in that order. FindByOldPath maps
        // the old vault path to the very object that was listed, which Assert.Same checks by
        // reference.
        Assert.Equal(new[] { "first.txt", "second.txt" }, listed.NameHistory!.Select(n => n.Name));
        Assert.NotNull(listed.RenamedAt);
        Assert.Same(listed, files.FindByOldPath(Path.Combine(h.VaultPath, "first.txt")));
    }

    [Fact]
    public async Task E15_TrashListsDeletedFilesAndProjectsAndRestoreBringsThemBack()
    {
        await using var h = await SyncHarness.StartAsync();
        var (files, projects) = Managers(h);
        var project = await h.CreateCloudProjectAsync("Trashable");
        var file = await h.UploadToCloudAsync("gone.txt", "bye");
        // Both lists are loaded so the managers' caches hold the project and the file before they
        // are deleted.
        await projects.ListAsync(true);
        await files.ListAsync(true);

        Assert.True((await files.DeleteByIdAsync(file.Id)).IsSuccess);
        Assert.True((await projects.DeleteByIdAsync(project.Id)).IsSuccess);
        // A deleted file drops out of the manager's cache at once.
        Assert.Null(files.FindById(file.Id));

        var trash = await h.Cloud.ListTrashAsync();
        // The harness trash listing mixes files and projects, and a project entry's Target reads
        // as a CloudProject. The file manager's trash list holds just the one deleted file.
        Assert.IsType<CloudProject>(trash.Data!.Items.Single(t => t.TargetType == "project").Target);
        Assert.Equal("gone.txt", Assert.Single(await files.ListTrashAsync()).Name);

        Assert.True((await files.RestoreByIdAsync(file.Id)).IsSuccess);
        Assert.True((await projects.RestoreByIdAsync(project.Id)).IsSuccess);
        Assert.Empty(await files.ListTrashAsync());
        Assert.Empty((await h.Cloud.ListTrashAsync()).Data!.Items);
        // After restore, the project is listed again with DeletedAt cleared.
        Assert.Null((await projects.ListAsync(true)).Single().DeletedAt);
    }

    [Fact]
    public async Task E13_FailedUploadsAreCountedPersistedRefusedAfterFiveAndClearedBySuccess()
    {
        await using var h = await SyncHarness.StartAsync();
        var (files, _) = Managers(h);
        var recovers = WriteElsewhere(h, "recovers.txt", "r", DateTime.UtcNow);
        var keepsFailing = WriteElsewhere(h, "fails.txt", "f", DateTime.UtcNow);

        // Two failed uploads to a project id the server does not know leave a retry count of 1,
        // and a later successful upload removes the failed entry.
        Assert.False((await files.UploadAsync(recovers, "no-such-project")).IsSuccess);
        Assert.False((await files.UploadAsync(recovers, "no-such-project")).IsSuccess);
        Assert.Equal(1, files.FindFailedItem(recovers, FileSyncAction.Upload).RetryCount);
        Assert.True((await files.UploadAsync(recovers, null)).IsSuccess);
        Assert.Null(files.FindFailedItem(recovers, FileSyncAction.Upload));

        // Six failures bring the count to 5, the value checked after reload. After that, even an
        // upload with a null project, which worked above, is refused with a "max retries" message.
        for (int attempt = 0; attempt < 6; attempt++)
            Assert.False((await files.UploadAsync(keepsFailing, "no-such-project")).IsSuccess);
        var refused = await files.UploadAsync(keepsFailing, null);
        Assert.False(refused.IsSuccess);
        Assert.Contains("max retries", refused.ErrorMessage);

        // A new manager over a new client, with no project manager linked, reads the failed items
        // back, so they outlive the instance. Only the still-failing path remains, because the
        // recovered one was cleared.
        var reloaded = new CloudFileManager(new ApiClient(h.Token));
        Assert.Equal(5, reloaded.FindFailedItem(keepsFailing, FileSyncAction.Upload).RetryCount);
        Assert.Equal(1, reloaded.FailedItemCount);
    }

    [Fact]
    public async Task E14_UsageIsCachedUnlessForced()
    {
        await using var h = await SyncHarness.StartAsync();
        var (files, _) = Managers(h);
        await h.UploadToCloudAsync("a.txt", "12345");

        var first = await files.GetUsageAsync();
        // Total is the byte count of the stored content, 5 for "12345", and the harness reports a
        // quota of 1L << 30 = 1073741824 bytes.
        Assert.Equal(5, first.Storage!.Total);
        Assert.Equal(1L << 30, first.Quota);

        await h.UploadToCloudAsync("b.txt", "678");
        // Without forceRefresh, the second call returns the same object even though the cloud has
        // grown. Forcing a refresh fetches again and sees 5 + 3 = 8 bytes.
        Assert.Same(first, await files.GetUsageAsync());
        Assert.Equal(8, (await files.GetUsageAsync(forceRefresh: true)).Storage!.Total);
    }

    [Fact]
    public async Task E16_CloudItemsArePersistedLoadedAndCleared()
    {
        await using var h = await SyncHarness.StartAsync();
        var (files, projects) = Managers(h);
        var project = await h.CreateCloudProjectAsync("Kept");
        await h.UploadToCloudAsync("kept.txt", "k", project.Id);
        await projects.ListAsync(true);
        await files.ListAsync(true);

        // A second pair of managers, built without listing, already holds the file with its
        // project path and the project, so the earlier listings were persisted.
        var (reloadedFiles, reloadedProjects) = Managers(h);
        Assert.Equal("/Kept/kept.txt", Assert.Single(reloadedFiles.GetAll()).FullPath);
        Assert.Equal("Kept", Assert.Single(reloadedProjects.GetAll()).Title);

        // InvalidateCache, called on the file manager only, empties both managers' in-memory sets.
        // A new pair still loads the file, so the stored copy survives.
        reloadedFiles.InvalidateCache();
        Assert.Equal(0, reloadedFiles.Count + reloadedProjects.Count);
        Assert.Single(Managers(h).Files.GetAll());

        // ClearCache on the first manager removes the stored files but leaves the stored projects.
        // The static ClearDatabase removes the projects as well.
        files.ClearCache();
        Assert.Empty(Managers(h).Files.GetAll());
        Assert.Single(Managers(h).Projects.GetAll());

        CloudFileManager.ClearDatabase();
        Assert.Empty(Managers(h).Projects.GetAll());
    }

    [Fact]
    public async Task AClientErrorIsCountedAndMarkedAsClientError()
    {
        await using var h = await SyncHarness.StartAsync();
        var (files, projects) = Managers(h, new ApiClient("not-a-token"));

        Assert.Empty(await files.ListAsync(true));
        Assert.Empty(await projects.ListAsync(true));

        Assert.Equal(1, files.ListErrorCount);
        Assert.True(files.LastListErrorWasClientError);
        Assert.True(projects.LastListErrorWasClientError);
        // Calling the client directly shows the result itself carries IsClientError and the
        // message "Not signed in.".
        var direct = await new ApiClient("not-a-token").ListFilesAsync(null);
        Assert.True(direct.IsClientError);
        Assert.Equal("Not signed in.", direct.ErrorMessage);
    }
}
