/*
 * Runs the sync controller through a SyncHarness. It checks settings pushed to the controller's
 * parts, the on-demand cloud scan and its phase events, pausing and resuming when the server
 * cannot be reached, and the skipping of cloud names that lead out of the vault. Network loss is
 * produced by pointing the API base address and the connectivity check at a loopback port where
 * nothing listens.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using FenreRel.Models;

namespace FenreRel.Tests;

public class NetworkAndScanTests
{
    [Fact]
    public async Task E11_SettingsArePushedAndTheOnDemandScanUsesThem()
    {
        await using var h = await SyncHarness.StartAsync();
        // With one-way sync, a file that exists only in the cloud is not downloaded at start.
        h.Settings.BiDirectionalSync = false;
        await h.UploadToCloudAsync("later.txt", "from the cloud");
        var controller = await h.StartControllerAsync();
        Assert.False(File.Exists(h.LocalPath("/later.txt")));

        // Setting these options on the controller copies them to the file watcher and both
        // scanners.
        controller.BiDirectionalSync = true;
        controller.DeleteCloudCopy = true;
        Assert.True(controller.FileWatcher.BiDirectionalSync && controller.CloudScanner.BiDirectionalSync && controller.LocalScanner.BiDirectionalSync);
        Assert.True(controller.FileWatcher.DeleteCloudCopy && controller.CloudScanner.DeleteCloudCopy && controller.LocalScanner.DeleteCloudCopy);
        var phases = new ConcurrentQueue<SyncPhase>();
        controller.ScanPhaseChanged += (_, e) => phases.Enqueue(e.Phase);

        await controller.TriggerCloudScanAsync();

        // A finished on-demand scan reports a starting phase followed by a completed phase.
        Assert.Equal(new[] { SyncPhase.CloudScanStarting, SyncPhase.CloudScanCompleted }, phases);
        await SyncHarness.WaitUntilAsync(() => File.Exists(h.LocalPath("/later.txt")), "file downloaded by the on-demand scan");

        // A scan cut short by Stop is not reported as completed.
        phases.Clear();
        // The scan is started but not awaited, so Stop lands while it runs, and only the starting
        // phase is seen.
        var scan = controller.TriggerCloudScanAsync();
        controller.Stop();
        await scan;
        Assert.Equal(new[] { SyncPhase.CloudScanStarting }, phases);
    }

    [Fact]
    public async Task E12_NetworkErrorPausesSyncAndRestoredConnectivityResumesIt()
    {
        await using var h = await SyncHarness.StartAsync();
        h.WriteLocal("/offline.txt", "written while the network drops");
        var controller = h.CreateController();
        var changes = new ConcurrentQueue<NetworkConnectivityChangedEventArgs>();
        controller.NetworkConnectivityChanged += (_, e) => changes.Enqueue(e);
        var deadUrl = $"http://127.0.0.1:{UnusedPort()}";
        // The network goes once the cloud is listed, before the local scan's upload runs.
        controller.ScanPhaseChanged += (_, e) =>
        {
            if (e.Phase == SyncPhase.LocalScanStarting)
            {
                ApiClient.CurrentEnvironmentConfig.BaseUrl = deadUrl;
                NetConnectionHelper.CheckUrl = deadUrl;
            }
        };

        await controller.StartAsync();

        // Once paused, the controller reports no network, its event processor has stopped, and
        // exactly one unavailable change has been raised.
        await SyncHarness.WaitUntilAsync(() => controller.IsPausedDueToNetwork, "sync paused");
        Assert.False(controller.IsNetworkAvailable);
        Assert.False(controller.EventProcessor.IsRunning);
        Assert.False(Assert.Single(changes).IsAvailable);

        ApiClient.CurrentEnvironmentConfig.BaseUrl = h.BaseUrl;
        NetConnectionHelper.CheckUrl = h.BaseUrl;
        // Both addresses are restored and connectivity is confirmed before resuming, so the resume
        // can reach the server.
        Assert.True(await NetConnectionHelper.CheckConnectivityAsync());
        var phases = new ConcurrentQueue<SyncPhase>();
        controller.ScanPhaseChanged += (_, e) => phases.Enqueue(e.Phase);
        // Resuming restarts the processor, raises an available change, and runs a cloud scan that
        // completes.
        await controller.ResumeSyncingAsync();

        Assert.False(controller.IsPausedDueToNetwork);
        Assert.True(controller.EventProcessor.IsRunning);
        Assert.True(changes.Last().IsAvailable);
        Assert.Contains(SyncPhase.CloudScanCompleted, phases);
    }

    [Fact]
    public async Task E12_LocalScanThatCannotReachTheVaultPausesSync()
    {
        await using var h = await SyncHarness.StartAsync();
        h.WriteLocal("/Novel/scene.txt", "written before the start");
        var deadUrl = $"http://127.0.0.1:{UnusedPort()}";
        // Here the dead address is set before start, and the connectivity address is given through
        // the settings instead of the static helper.
        ApiClient.CurrentEnvironmentConfig.BaseUrl = deadUrl;
        h.Settings.ConnectivityCheckUrl = deadUrl;
        var controller = h.CreateController();
        var changes = new ConcurrentQueue<NetworkConnectivityChangedEventArgs>();
        controller.NetworkConnectivityChanged += (_, e) => changes.Enqueue(e);

        await controller.StartAsync();

        await SyncHarness.WaitUntilAsync(() => controller.IsPausedDueToNetwork, "sync paused");
        Assert.False(Assert.Single(changes).IsAvailable);
        // The failure shows in the activity log as an error beginning with "File Scanner: Scan
        // failed".
        Assert.Contains(ActivityLog.GetEntries(), e => e.Level == ActivityLogLevel.Error && e.Message.StartsWith("File Scanner: Scan failed"));

        // Stop ends the pause, and a new start syncs again.
        ApiClient.CurrentEnvironmentConfig.BaseUrl = h.BaseUrl;
        // Only the API address is restored here. The settings' connectivity address still points
        // at the dead port, yet the new start is not paused.
        controller.Stop();
        await controller.StartAsync();
        Assert.False(controller.IsPausedDueToNetwork);
        await SyncHarness.WaitUntilAsync(async () => (await h.CloudFilesAsync()).Any(f => f.Name == "scene.txt"), "file uploaded after the new start");
    }

    [Fact]
    public async Task CloudNamesThatLeadOutsideTheVaultFolderAreSkipped()
    {
        await using var h = await SyncHarness.StartAsync();
        var file = await h.UploadToCloudAsync("escape.txt", "should stay in the cloud");
        // The server accepts a name with a parent step, so the local side alone keeps the file out
        // of the folder above the vault, leaving it in the cloud and logging a warning.
        Assert.True((await h.Cloud.RenameFileAsync(file.Id, "../escape.txt")).IsSuccess);
        await h.UploadToCloudAsync("inside.txt", "fine");

        await h.StartControllerAsync();

        await SyncHarness.WaitUntilAsync(() => File.Exists(h.LocalPath("/inside.txt")), "inside file downloaded");
        // The wait gives the escaping file time to appear, if it were written, before the harness
        // root is checked for it.
        await Task.Delay(500);
        Assert.False(File.Exists(Path.Combine(h.Root, "escape.txt")));
        Assert.Contains(ActivityLog.GetEntries(), e => e.Level == ActivityLogLevel.Warning && e.Message.Contains("leads outside the local folder"));
    }

    /// <summary>
    /// Binding to port 0 lets the system pick a free port. Disposing the listener frees it again,
    /// leaving a port with nothing listening.
    /// </summary>
    private static int UnusedPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
