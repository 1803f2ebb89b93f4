/*
 * Integration tests for starting the sync controller and for moving file content and times between
 * the vault folder and the cloud. Each test gets a fresh SyncHarness. Events raised by the
 * controller go into concurrent queues because they can arrive on other threads. Uploads and
 * downloads are confirmed by polling the cloud or the disk with WaitUntilAsync. Timestamps are
 * compared exactly, so the tests also pin down that last-write times survive each transfer
 * unchanged.
 */
using System.Collections.Concurrent;

namespace FenreRel.Tests;

public class StartAndTransferTests
{
    [Fact]
    public async Task E1_StartRunsThePhasesInOrderAndReportsProgress()
    {
        await using var h = await SyncHarness.StartAsync();
        h.WriteLocal("/notes.txt", "hello");
        // CreateController rather than StartControllerAsync, so the handlers are attached before
        // StartAsync raises any event.
        var controller = h.CreateController();
        var phases = new ConcurrentQueue<SyncPhase>();
        var progress = new ConcurrentQueue<ScanProgressEventArgs>();
        controller.ScanPhaseChanged += (_, e) => phases.Enqueue(e.Phase);
        controller.ScanProgressChanged += (_, e) => progress.Enqueue(e);

        // The phases are asserted right after this await, so StartAsync must raise all five of
        // them before it returns.
        await controller.StartAsync();

        Assert.Equal(new[] { SyncPhase.CloudScanStarting, SyncPhase.CloudScanCompleted, SyncPhase.LocalScanStarting, SyncPhase.LocalScanCompleted, SyncPhase.FileWatchingStarted }, phases);
        Assert.NotEmpty(progress);
        // Only the first entry of the indexed Count is checked, against the one file written.
        Assert.Equal(1, controller.LocalFiles.Count[0]);
        // The watcher is still running after StartAsync returns, which later uploads depend on.
        Assert.True(controller.FileWatcher.IsRunning);
    }

    [Fact]
    public async Task E2_LocalScanUploadsFilesIntoTheProjectOfTheirFolder()
    {
        await using var h = await SyncHarness.StartAsync();
        // AddTicks gives the time sub-second precision, so the exact UpdatedAt check shows the
        // upload carries the full write time rather than a rounded one.
        var time = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc).AddTicks(1234567);
        h.WriteLocal("/notes.txt", "root notes", time);
        // A file in a subfolder: the controller is expected to create a cloud project named after
        // the folder and put the file in it.
        h.WriteLocal("/Novel/draft.fdx", "<fdx/>", time);

        await h.StartControllerAsync();

        // Waits on the file count only; the project and parent checks follow once both files
        // exist.
        await SyncHarness.WaitUntilAsync(async () => (await h.CloudFilesAsync()).Count == 2, "both files uploaded");
        var project = Assert.Single(await h.CloudProjectsAsync());
        Assert.Equal("Novel", project.Title);
        var files = await h.CloudFilesAsync();
        var draft = files.Single(f => f.Name == "draft.fdx");
        Assert.Equal(project.Id, draft.ParentId);
        Assert.Equal(time, draft.UpdatedAt);
        // A file at the vault root gets no parent project.
        Assert.Null(files.Single(f => f.Name == "notes.txt").ParentId);
        Assert.Equal("<fdx/>", await h.CloudContentAsync(draft));
    }

    [Fact]
    public async Task E2_WatcherUploadsCreatedAndChangedFilesAfterTheDebounce()
    {
        await using var h = await SyncHarness.StartAsync();
        await h.StartControllerAsync();

        h.WriteLocal("/live.txt", "first");
        // The folder was empty at start, so this upload can only come from the watcher, not from
        // the start-up scan.
        await SyncHarness.WaitUntilAsync(async () => (await h.CloudFilesAsync()).Any(f => f.Name == "live.txt"), "created file uploaded");

        // Waits past the watcher's debounce, so the second write counts as a new change instead of
        // being merged into the first.
        await Task.Delay(1100);
        var path = h.WriteLocal("/live.txt", "second version");
        await SyncHarness.WaitUntilAsync(async () => await h.CloudContentAsync((await h.CloudFilesAsync()).Single()) == "second version", "changed file uploaded");
        // The cloud time must equal the local write time of the second write.
        Assert.Equal(File.GetLastWriteTimeUtc(path), (await h.CloudFilesAsync()).Single().UpdatedAt);
    }

    [Fact]
    public async Task E3_CloudFilesComeDownWithTheCloudTimeAndNewerCloudVersionsReplaceThem()
    {
        await using var h = await SyncHarness.StartAsync();
        var project = await h.CreateCloudProjectAsync("Novel");
        var scene = await h.UploadToCloudAsync("scene.fdx", "cloud scene", project.Id);
        await h.UploadToCloudAsync("readme.txt", "root file");

        var controller = await h.StartControllerAsync();

        var local = h.LocalPath("/Novel/scene.fdx");
        await SyncHarness.WaitUntilAsync(() => File.Exists(local) && File.Exists(h.LocalPath("/readme.txt")), "files downloaded");
        Assert.Equal("cloud scene", File.ReadAllText(local));
        // The downloaded file takes the cloud UpdatedAt as its write time, not the time of the
        // download.
        Assert.Equal(scene.UpdatedAt, File.GetLastWriteTimeUtc(local));

        // Another device uploads a newer version; the on-demand scan sees it as a change.
        var newer = DateTime.UtcNow.AddMinutes(-1);
        var elsewhere = Path.Combine(h.Root, "elsewhere", "scene.fdx");
        File.WriteAllText(elsewhere, "edited in the cloud");
        File.SetLastWriteTimeUtc(elsewhere, newer);
        // Replaces the content of the existing cloud file under the same id, from outside the
        // vault folder.
        Assert.True((await h.Cloud.UploadReplaceFileAsync(elsewhere, scene.Id, null)).IsSuccess);
        await controller.TriggerCloudScanAsync();

        // Content and time get separate waits, so the time may still be applied after the new
        // content is already visible.
        await SyncHarness.WaitUntilAsync(() => File.ReadAllText(local) == "edited in the cloud", "newer cloud version downloaded");
        await SyncHarness.WaitUntilAsync(() => File.GetLastWriteTimeUtc(local) == newer, "cloud time set");
    }

    [Fact]
    public async Task E20_StopThenStartAgainKeepsWatchingAndReportingConflicts()
    {
        await using var h = await SyncHarness.StartAsync();
        var time = DateTime.UtcNow.AddHours(-1);
        // An hour-old cloud time, so the later local write can be given exactly the same time.
        await h.UploadToCloudAsync("clash.txt", "cloud text", null, time);
        var controller = await h.StartControllerAsync();
        await SyncHarness.WaitUntilAsync(() => File.Exists(h.LocalPath("/clash.txt")), "file downloaded");
        // Stopped before the local edit, so the change is found by the next StartAsync's scan and
        // not by the watcher.
        controller.Stop();

        // Same time, other content: a conflict for the next start to resolve.
        h.WriteLocal("/clash.txt", "local text", time);
        var conflicts = new ConcurrentQueue<ConflictResolvedEventArgs>();
        // Attached before the restart, so a conflict raised during StartAsync is caught.
        controller.ConflictResolved += (_, e) => conflicts.Enqueue(e);
        await controller.StartAsync();

        Assert.Contains(conflicts, c => c.FileName == "clash.txt" && c.Strategy == ConflictResolutionStrategy.KeepNewest);
        // A new file after the restart proves the watcher was started again.
        h.WriteLocal("/after-restart.txt", "still watched");
        await SyncHarness.WaitUntilAsync(async () => (await h.CloudFilesAsync()).Any(f => f.Name == "after-restart.txt"), "file uploaded after restart");
    }
}
