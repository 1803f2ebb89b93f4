/*
 * Integration tests for how renames and deletions travel between the vault folder and the cloud,
 * in both directions. Each test builds a fresh SyncHarness and starts a SyncController on it. It
 * then waits for the controller's background work by polling with SyncHarness.WaitUntilAsync,
 * since that work is not awaited directly. Cloud-side changes go through the harness's own
 * ApiClient and are picked up with TriggerCloudScanAsync, while local changes are plain File calls
 * that the controller's watcher must notice. Delete tests set OnDeleteConfirmation and
 * DeleteCloudCopy on the running controller before touching the disk.
 */
namespace FenreRel.Tests;

public class RenameAndDeleteTests
{
    /// <summary>
    /// Uploads one file as the other device, starts a controller, waits until the file has been
    /// downloaded, then pauses 1.5 s before returning; the caller owns the returned harness and
    /// must dispose it.
    /// </summary>
    private static async Task<(SyncHarness Harness, SyncController Controller, string LocalPath)> StartWithSyncedFileAsync(string name = "chapter.txt")
    {
        var h = await SyncHarness.StartAsync();
        await h.UploadToCloudAsync(name, "synced words");
        var controller = await h.StartControllerAsync();
        var local = h.LocalPath("/" + name);
        await SyncHarness.WaitUntilAsync(() => File.Exists(local), "file downloaded");
        // A fixed wait after the file appears, so the test's next change happens well after the
        // download has finished.
        await Task.Delay(1500);
        return (h, controller, local);
    }

    [Fact]
    public async Task E5_LocalRenameRenamesTheCloudFile()
    {
        var (h, _, local) = await StartWithSyncedFileAsync();
        // Takes ownership of the harness out of the tuple, so DisposeAsync stops the controller
        // and server even when an assertion fails.
        await using var _h = h;

        File.Move(local, h.LocalPath("/chapter-one.txt"));

        // Single() throws rather than returning false when more than one cloud file exists, so a
        // rename that leaves a second file behind fails the test at once instead of being waited
        // out.
        await SyncHarness.WaitUntilAsync(async () => (await h.CloudFilesAsync()).Single().Name == "chapter-one.txt", "cloud file renamed");
        var file = (await h.CloudFilesAsync()).Single();
        // NameHistory runs oldest first: the uploaded name, then the new one.
        Assert.Equal(new[] { "chapter.txt", "chapter-one.txt" }, file.NameHistory!.Select(n => n.Name));
    }

    [Fact]
    public async Task E5_CloudRenameRenamesTheLocalFile()
    {
        var (h, controller, local) = await StartWithSyncedFileAsync();
        await using var _h = h;

        var file = (await h.CloudFilesAsync()).Single();
        // Renames through the other device's client, so the controller learns of it only on the
        // next cloud scan.
        Assert.True((await h.Cloud.RenameFileAsync(file.Id, "renamed.txt")).IsSuccess);
        await controller.TriggerCloudScanAsync();

        // Both conditions matter: the new name must exist and the old path must be gone, which a
        // copy rather than a move would not satisfy.
        await SyncHarness.WaitUntilAsync(() => File.Exists(h.LocalPath("/renamed.txt")) && !File.Exists(local), "local file renamed");
        Assert.Equal("synced words", File.ReadAllText(h.LocalPath("/renamed.txt")));
    }

    [Fact]
    public async Task E6_LocalDeleteReachesTheCloudAfterConfirmation()
    {
        var (h, controller, local) = await StartWithSyncedFileAsync();
        await using var _h = h;
        var asked = new List<string>();
        // The callback may run off the test thread, so the list is locked while adding to it.
        controller.FileWatcher.OnDeleteConfirmation = (name, _) => { lock (asked) asked.Add(name); return true; };
        controller.DeleteCloudCopy = true;

        File.Delete(local);

        // A trashed file still appears in the listing, with DeletedAt set, which is what this wait
        // polls for.
        await SyncHarness.WaitUntilAsync(async () => (await h.CloudFilesAsync()).Single().DeletedAt.HasValue, "cloud file trashed");
        // The callback ran exactly once and received the file name, not its full path.
        Assert.Equal(new[] { "chapter.txt" }, asked);
        Assert.Contains(await controller.CloudFileManager.ListTrashAsync(), f => f.Name == "chapter.txt");
    }

    [Fact]
    public async Task E6_RefusedConfirmationOrPolicyOffKeepsTheCloudCopy()
    {
        // Two synced files, so each half of the test deletes a file of its own.
        var (h, controller, _) = await StartWithSyncedFileAsync("a.txt");
        await using var _h = h;
        await h.UploadToCloudAsync("b.txt", "second");
        await controller.TriggerCloudScanAsync();
        await SyncHarness.WaitUntilAsync(() => File.Exists(h.LocalPath("/b.txt")), "second file downloaded");
        await Task.Delay(1500);

        // Policy off: nothing is asked and nothing is deleted.
        var asked = 0;
        // Counts calls and always refuses; Interlocked is used because the callback may run on a
        // watcher thread.
        controller.FileWatcher.OnDeleteConfirmation = (_, _) => { Interlocked.Increment(ref asked); return false; };
        File.Delete(h.LocalPath("/a.txt"));
        // Nothing is expected to happen, so only a fixed wait can show that no confirmation was
        // asked.
        await Task.Delay(1500);
        Assert.Equal(0, asked);

        // Policy on, but the user says no.
        controller.DeleteCloudCopy = true;
        File.Delete(h.LocalPath("/b.txt"));
        // Exactly one call means only the deletion of b.txt reached the callback.
        await SyncHarness.WaitUntilAsync(() => asked == 1, "confirmation asked");
        await Task.Delay(1000);
        // Neither cloud file is trashed, including a.txt, which was deleted while the policy was
        // off.
        Assert.All(await h.CloudFilesAsync(), f => Assert.Null(f.DeletedAt));
    }

    [Fact]
    public async Task E6_SafeWriteIsOneChangeNotADelete()
    {
        var (h, controller, local) = await StartWithSyncedFileAsync();
        await using var _h = h;
        controller.FileWatcher.OnDeleteConfirmation = (_, _) => true;
        controller.DeleteCloudCopy = true;

        // Delete followed at once by recreate, as editors do when saving; the controller must
        // treat the pair as one change.
        File.Delete(local);
        File.WriteAllText(local, "saved again");

        await SyncHarness.WaitUntilAsync(async () => await h.CloudContentAsync((await h.CloudFilesAsync()).Single()) == "saved again", "new content uploaded");
        var file = (await h.CloudFilesAsync()).Single();
        Assert.Null(file.DeletedAt);
        // The trash stays empty, so the file was not trashed and then restored either.
        Assert.Empty(await controller.CloudFileManager.ListTrashAsync());
    }

    [Fact]
    public async Task E10_FilesAndProjectsDeletedInTheCloudAreRemovedLocally()
    {
        // Sets up its own world because it needs a project folder as well as a loose file.
        await using var h = await SyncHarness.StartAsync();
        var project = await h.CreateCloudProjectAsync("Old Drafts");
        await h.UploadToCloudAsync("draft.fdx", "old", project.Id);
        var loose = await h.UploadToCloudAsync("loose.txt", "loose");
        var controller = await h.StartControllerAsync();
        await SyncHarness.WaitUntilAsync(() => File.Exists(h.LocalPath("/Old Drafts/draft.fdx")) && File.Exists(h.LocalPath("/loose.txt")), "downloaded");

        Assert.True((await h.Cloud.DeleteFileAsync(loose.Id)).IsSuccess);
        Assert.True((await h.Cloud.DeleteProjectAsync(project.Id)).IsSuccess);
        await controller.TriggerCloudScanAsync();

        // Deleting the project must remove its whole local folder, not only the file inside it.
        await SyncHarness.WaitUntilAsync(() => !File.Exists(h.LocalPath("/loose.txt")) && !Directory.Exists(h.LocalPath("/Old Drafts")), "removed locally");
        // A second scan plus a short wait confirm that nothing recreates the folder once it is
        // gone.
        await controller.TriggerCloudScanAsync();
        await Task.Delay(500);
        Assert.False(Directory.Exists(h.LocalPath("/Old Drafts")));
    }
}
