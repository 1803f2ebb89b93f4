/*
 * Covers rules that run without a sync controller. These are the static ActivityLog with its
 * events, entry cap, export and file rotation, and tolerant JSON reading of API payloads. They
 * also include the file-type allow list, duplicate handling in the FileEventProcessor queue, and
 * saving and loading AppSettings. ActivityLog is shared static state, so its tests clear it before
 * use and remove their handlers afterwards.
 */
using System.Text.Json;

namespace FenreRel.Tests;

public class LocalRuleTests
{
    [Fact]
    public void E17_ActivityLogRecordsLevelsRaisesEventsExportsAndClears()
    {
        // Clearing first keeps entries left by other tests out of the counts.
        ActivityLog.Clear();
        var added = new List<ActivityLogEntry>();
        var cleared = 0;
        EventHandler<ActivityLogEntry> onAdded = (_, e) => added.Add(e);
        EventHandler onCleared = (_, _) => cleared++;
        ActivityLog.EntryAdded += onAdded;
        ActivityLog.LogCleared += onCleared;
        try
        {
            ActivityLog.LogInfo("info line");
            ActivityLog.LogSuccess("success line");
            ActivityLog.LogWarning("warning line");
            ActivityLog.LogError("error line");
            // Debug lines raise no EntryAdded event and are not counted, so five calls give four
            // entries.
            ActivityLog.LogDebug("debug line");

            Assert.Equal(new[] { ActivityLogLevel.Info, ActivityLogLevel.Success, ActivityLogLevel.Warning, ActivityLogLevel.Error }, added.Select(e => e.Level));
            Assert.Equal(4, ActivityLog.Count);
            var export = ActivityLog.ExportToString();
            Assert.StartsWith("FenreRel - Activity Log", export);
            Assert.Contains("Total Entries: 4", export);
            Assert.Contains("[Warning] warning line", export);
            // Error lines are also written to the log file, which ClearLogFile deletes later.
            Assert.Contains("[Error] error line", File.ReadAllText(ActivityLog.LogFilePath));

            ActivityLog.Clear();
            Assert.Equal(0, ActivityLog.Count);
            // Clear raises LogCleared once and empties the in-memory list. The log file is removed
            // separately.
            Assert.Equal(1, cleared);
            ActivityLog.ClearLogFile();
            Assert.False(File.Exists(ActivityLog.LogFilePath));
        }
        finally
        {
            ActivityLog.EntryAdded -= onAdded;
            ActivityLog.LogCleared -= onCleared;
        }
    }

    [Fact]
    public void E17_PastTheCapTheOldestHundredArePurged()
    {
        ActivityLog.Clear();
        // The loop logs MaxEntries + 1 entries, numbered 0 to MaxEntries. Going past the cap drops
        // the oldest hundred, so MaxEntries - 99 remain and the first one left is "entry 100". If
        // the cap were 1000, 1001 entries would become 901.
        for (int i = 0; i <= ActivityLog.MaxEntries; i++)
            ActivityLog.LogInfo("entry " + i);

        Assert.Equal(ActivityLog.MaxEntries - 99, ActivityLog.Count);
        Assert.Equal("entry 100", ActivityLog.GetEntries()[0].Message);
        ActivityLog.Clear();
    }

    [Fact]
    public void E17_AnOversizedLogFileIsRotatedBeforeTheNextEntry()
    {
        ActivityLog.ClearLogFile();
        var logPath = ActivityLog.LogFilePath;
        // A file one byte over 10 MiB (10485761 bytes) is over the size limit, so the next entry
        // moves it unchanged to activity.old.log and writes the entry to the log path.
        File.WriteAllBytes(logPath, new byte[10 * 1024 * 1024 + 1]);

        ActivityLog.LogInfo("after rotation");

        var oldLog = Path.Combine(Path.GetDirectoryName(logPath)!, "activity.old.log");
        Assert.Equal(10 * 1024 * 1024 + 1, new FileInfo(oldLog).Length);
        Assert.EndsWith("after rotation" + Environment.NewLine, File.ReadAllText(logPath));
        // ClearLogFile removes the rotated file too.
        ActivityLog.ClearLogFile();
        Assert.False(File.Exists(oldLog));
    }

    [Fact]
    public void E18_ApiPayloadsWithABadFieldAreReadTolerantlyAndTrashTargetsAreTyped()
    {
        // "fileSize" holds text, so it reads as 0 instead of failing the whole object. The unknown
        // "extra" field with nested content is skipped, and the object serializes back with its
        // name.
        var file = JsonSerializer.Deserialize<CloudFile>(
            """{"id":"f1","name":"a.fdx","fileSize":"not a number","updatedAt":"2026-01-02T03:04:05Z","extra":{"nested":[1,2]},"nameHistory":[{"name":"a.fdx"}]}""",
            ApiClient.JsonOptions)!;
        Assert.Equal("a.fdx", file.Name);
        Assert.Equal(0, file.FileSize);
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), file.UpdatedAt);
        Assert.Equal("a.fdx", Assert.Single(file.NameHistory!).Name);
        Assert.Contains("\"name\":\"a.fdx\"", JsonSerializer.Serialize(file, ApiClient.JsonOptions));

        // The first target, with targetType "project", reads as a CloudProject even though its
        // updatedAt is a number. The second, with no targetType, reads as a CloudFile. A null
        // trashedAt reads as the default DateTime.
        var trash = JsonSerializer.Deserialize<TrashListResult>(
            """{"items":[{"id":"t1","trashedAt":null,"targetType":"project","target":{"id":"p1","title":"Old","updatedAt":7}},{"id":"t2","target":{"id":"f2","name":"b.txt"}}],"totalCount":2}""",
            ApiClient.JsonOptions)!;
        Assert.Equal("Old", Assert.IsType<CloudProject>(trash.Items[0].Target).Title);
        Assert.Equal("b.txt", Assert.IsType<CloudFile>(trash.Items[1].Target).Name);
        Assert.Equal(default, trash.Items[0].TrashedAt);
    }

    /// <summary>
    /// Extensions match with or without the leading dot and in any case, as "PDF" shows. ".fdm",
    /// ".exe" and a blank value are refused.
    /// </summary>
    [Theory]
    [InlineData(".fdx", true)]
    [InlineData("PDF", true)]
    [InlineData(".fdm", false)]
    [InlineData(".exe", false)]
    [InlineData(" ", false)]
    public void E19_OnlyAllowedFileTypesAreSynced(string extension, bool allowed)
        => Assert.Equal(allowed, AllowedFileTypes.IsExtensionAllowed(extension));

    [Fact]
    public async Task ADuplicateEventIsSkippedWhileTheFirstIsQueued()
    {
        await using var h = await SyncHarness.StartAsync();
        var api = new ApiClient(h.Token);
        var processor = new FileEventProcessor(new CloudFileManager(api), new CloudProjectManager(api, h.Settings), new LocalFileManager(h.VaultPath), h.Settings);
        // The processor is stopped so queued events stay in the queue and QueueSize can be
        // checked.
        processor.Stop();
        var path = h.WriteLocal("/queued.txt", "q");

        Assert.True(processor.EnqueueEvent(FileEventItem.CreateLocalFileItem(FileSystemEventType.Syncing, path, null, FileSyncAction.Upload)));
        // A second Upload for the same path is refused while the first waits. A Download for that
        // path is a different action, so it is queued.
        Assert.False(processor.EnqueueEvent(FileEventItem.CreateLocalFileItem(FileSystemEventType.Changed, path, null, FileSyncAction.Upload)));
        Assert.True(processor.EnqueueEvent(FileEventItem.CreateLocalFileItem(FileSystemEventType.Syncing, path, null, FileSyncAction.Download)));
        // A delete queued behind a change of the same file is kept.
        Assert.True(processor.EnqueueEvent(FileEventItem.CreateLocalFileItem(FileSystemEventType.Changed, path)));
        Assert.True(processor.EnqueueEvent(FileEventItem.CreateLocalFileItem(FileSystemEventType.Deleted, path)));
        // Four of the five events are queued, every one except the duplicate upload.
        Assert.Equal(4, processor.QueueSize);

        // Reset empties the queue, after which an event for the same path is accepted again.
        processor.Reset();
        Assert.Equal(0, processor.QueueSize);
        Assert.True(processor.EnqueueEvent(FileEventItem.CreateLocalFileItem(FileSystemEventType.Syncing, path, null, FileSyncAction.Update)));
        processor.Stop();
    }

    [Fact]
    public async Task SettingsAreSavedBesideTheLogAndReadBack()
    {
        await using var h = await SyncHarness.StartAsync();
        // The harness starts without a settings file, and Load then gives defaults, with
        // KeepNewest as the conflict strategy.
        Assert.False(File.Exists(AppSettings.SettingsFilePath));
        Assert.Equal(ConflictResolutionStrategy.KeepNewest, AppSettings.Load().ConflictResolution);
        var scan = new DateTime(2026, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        // Every saved field, including the UTC scan time, reads back unchanged, and the settings
        // file sits in the same folder as the activity log.
        new AppSettings { ServerUrl = h.BaseUrl, AuthToken = "t", DeleteServerCopy = true, ConflictResolution = ConflictResolutionStrategy.KeepBoth, LastSuccessfulCloudSync = scan, Theme = AppTheme.Night, SuppressDeleteWarning = true }.Save();

        var loaded = AppSettings.Load();

        Assert.Equal(Path.GetDirectoryName(ActivityLog.LogFilePath), Path.GetDirectoryName(AppSettings.SettingsFilePath));
        Assert.Equal((h.BaseUrl, "t", true, ConflictResolutionStrategy.KeepBoth, scan, AppTheme.Night, true),
            (loaded.ServerUrl, loaded.AuthToken, loaded.DeleteServerCopy, loaded.ConflictResolution, loaded.LastSuccessfulCloudSync, loaded.Theme, loaded.SuppressDeleteWarning));
        // When the file is not valid JSON, Load falls back to defaults instead of throwing, so
        // DeleteServerCopy reads false.
        File.WriteAllText(AppSettings.SettingsFilePath, "{ not json");
        Assert.False(AppSettings.Load().DeleteServerCopy);
    }
}
