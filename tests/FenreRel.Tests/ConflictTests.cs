/*
 * Checks how the sync controller settles a file that exists both locally and in the cloud with the
 * same write time but different content, once per ConflictResolutionStrategy. Each case seeds both
 * copies, starts the controller, takes the first ConflictResolved event, and checks its action and
 * the resulting contents on each side.
 */
using System.Collections.Concurrent;

namespace FenreRel.Tests;

public class ConflictTests
{
    /// <summary>
    /// Local and cloud copies with the same time but other content, resolved at start.
    /// </summary>
    [Theory]
    [InlineData(ConflictResolutionStrategy.KeepNewest)]
    [InlineData(ConflictResolutionStrategy.KeepLocal)]
    [InlineData(ConflictResolutionStrategy.KeepCloud)]
    [InlineData(ConflictResolutionStrategy.KeepBoth)]
    public async Task E4_SameTimeOtherContentIsResolvedByTheStrategy(ConflictResolutionStrategy strategy)
    {
        await using var h = await SyncHarness.StartAsync();
        var time = DateTime.UtcNow.AddHours(-1);
        // Both copies get the same time, so only the content differs.
        await h.UploadToCloudAsync("draft.txt", "cloud words", null, time);
        var local = h.WriteLocal("/draft.txt", "local words!", time);
        h.Settings.ConflictResolution = strategy;
        var controller = h.CreateController();
        var conflicts = new ConcurrentQueue<ConflictResolvedEventArgs>();
        // The handler may run on another thread, so events go into a concurrent queue.
        controller.ConflictResolved += (_, e) => conflicts.Enqueue(e);

        await controller.StartAsync();

        var resolved = conflicts.First();
        Assert.Equal("draft.txt", resolved.FileName);
        Assert.Equal(strategy, resolved.Strategy);
        switch (strategy)
        {
            // Under KeepNewest, equal times give an Update action and neither copy changes. The
            // one-second wait gives any transfer time to happen before both contents are checked.
            case ConflictResolutionStrategy.KeepNewest:
                Assert.Equal(FileSyncAction.Update, resolved.Action);
                await Task.Delay(1000);
                Assert.Equal("local words!", File.ReadAllText(local));
                Assert.Equal("cloud words", await h.CloudContentAsync((await h.CloudFilesAsync()).Single()));
                break;
            case ConflictResolutionStrategy.KeepLocal:
                Assert.Equal(FileSyncAction.Upload, resolved.Action);
                await SyncHarness.WaitUntilAsync(async () => await h.CloudContentAsync((await h.CloudFilesAsync()).Single()) == "local words!", "local version uploaded");
                break;
            case ConflictResolutionStrategy.KeepCloud:
                Assert.Equal(FileSyncAction.Download, resolved.Action);
                await SyncHarness.WaitUntilAsync(() => File.ReadAllText(local) == "cloud words", "cloud version downloaded");
                break;
            // KeepBoth puts the cloud content at the original path and keeps the local content in
            // a copy whose name is the full path with "-1" appended after the extension.
            case ConflictResolutionStrategy.KeepBoth:
                Assert.Equal(FileSyncAction.CreateConflictCopy, resolved.Action);
                await SyncHarness.WaitUntilAsync(() => File.Exists(local) && File.ReadAllText(local) == "cloud words", "cloud version downloaded");
                Assert.Equal("local words!", File.ReadAllText(local + "-1"));
                break;
        }
    }
}
