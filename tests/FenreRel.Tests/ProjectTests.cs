/*
 * Checks how cloud projects and local folders follow each other through the sync controller. Local
 * folders become nested cloud projects, and cloud projects become folders with project.fdm and
 * cover art. Renames travel both ways and across stops, and edits to project.fdm reach the cloud
 * only when they are newer. Each test seeds the vault or the cloud through the harness, starts a
 * controller, and waits for the other side to match.
 */
using System.Text.Json;

namespace FenreRel.Tests;

public class ProjectTests
{
    /// <summary>
    /// Serializes ProjectMetadata as a project.fdm body with the genre always "Drama", so tests can
    /// check that fields other than the title reach the cloud.
    /// </summary>
    private static string Metadata(string id, string title, string description)
        => JsonSerializer.Serialize(new ProjectMetadata { Id = id, Title = title, Description = description, Genre = "Drama" });

    [Fact]
    public async Task E7_NestedLocalFoldersBecomeNestedCloudProjectsWithTheirMetadata()
    {
        await using var h = await SyncHarness.StartAsync();
        h.WriteLocal("/Novel/project.fdm", Metadata("", "Novel", "A long story"));
        // "Part One" has no project.fdm, yet it still becomes a project under Novel, and the file
        // inside is placed in it.
        h.WriteLocal("/Novel/Part One/scene.fdx", "<fdx/>");

        await h.StartControllerAsync();

        // Once the file is in the cloud, its parent project exists too, since the file's parent id
        // is checked against that project below.
        await SyncHarness.WaitUntilAsync(async () => (await h.CloudFilesAsync()).Count == 1, "scene uploaded");
        var projects = await h.CloudProjectsAsync();
        var novel = projects.Single(p => p.Title == "Novel");
        var part = projects.Single(p => p.Title == "Part One");
        Assert.Null(novel.ParentId);
        Assert.Equal(novel.Id, part.ParentId);
        Assert.Equal("A long story", novel.Description);
        Assert.Equal("Drama", novel.Genre);
        Assert.Equal(part.Id, (await h.CloudFilesAsync()).Single().ParentId);
    }

    [Fact]
    public async Task E7_AFolderMadeWhileWatchingBecomesAProjectUnderItsExistingParent()
    {
        await using var h = await SyncHarness.StartAsync();
        var novel = await h.CreateCloudProjectAsync("Novel");
        await h.StartControllerAsync();
        // The folder for the cloud project must exist before the subfolder is made, so the watcher
        // sees the subfolder under a known project.
        await SyncHarness.WaitUntilAsync(() => Directory.Exists(h.LocalPath("/Novel")), "project folder made");

        Directory.CreateDirectory(h.LocalPath("/Novel/Act Two"));
        // The new folder becomes a cloud project by itself, before any file is written in it.
        await SyncHarness.WaitUntilAsync(async () => (await h.CloudProjectsAsync()).Count == 2, "cloud project made");
        h.WriteLocal("/Novel/Act Two/beat.txt", "beat");

        await SyncHarness.WaitUntilAsync(async () => (await h.CloudFilesAsync()).Any(f => f.Name == "beat.txt"), "file uploaded");
        var projects = await h.CloudProjectsAsync();
        // There are still two projects after the upload, so the file used the folder's project and
        // did not make another.
        Assert.Equal(2, projects.Count);
        var act = projects.Single(p => p.Title == "Act Two");
        Assert.Equal(novel.Id, act.ParentId);
        Assert.Equal(act.Id, (await h.CloudFilesAsync()).Single(f => f.Name == "beat.txt").ParentId);
    }

    [Fact]
    public async Task E7_CloudProjectBecomesALocalFolderWithMetadataAndCoverArt()
    {
        await using var h = await SyncHarness.StartAsync();
        var cover = await h.UploadToCloudAsync("cover.png", "png bytes");
        var project = await h.CreateCloudProjectAsync("Screenplay");
        project.Description = "Feature film";
        // The image is the public address of an uploaded file, and its bytes end up in cover.art
        // in the new folder.
        project.Image = $"{h.BaseUrl}/public/files/{cover.Id}";
        project = (await h.Cloud.UpdateProjectAsync(project)).Data!;

        await h.StartControllerAsync();

        var metadataPath = h.LocalPath("/Screenplay/project.fdm");
        await SyncHarness.WaitUntilAsync(() => File.Exists(metadataPath), "project folder written");
        var metadata = JsonSerializer.Deserialize<ProjectMetadata>(File.ReadAllText(metadataPath))!;
        Assert.Equal(project.Id, metadata.Id);
        Assert.Equal("Feature film", metadata.Description);
        // project.fdm gets the project's UpdatedAt as its write time, the same time the E9 test
        // moves back to make a local edit count as older.
        Assert.Equal(project.UpdatedAt, File.GetLastWriteTimeUtc(metadataPath));
        Assert.Equal("png bytes", File.ReadAllText(h.LocalPath("/Screenplay/cover.art")));
    }

    [Fact]
    public async Task E8_LocalFolderRenameRenamesTheCloudProject()
    {
        await using var h = await SyncHarness.StartAsync();
        var project = await h.CreateCloudProjectAsync("Working Title");
        await h.UploadToCloudAsync("a.fdx", "a", project.Id);
        await h.StartControllerAsync();
        await SyncHarness.WaitUntilAsync(() => File.Exists(h.LocalPath("/Working Title/a.fdx")), "project downloaded");
        // The pause lets activity from the download finish before the folder is moved.
        await Task.Delay(1500);

        Directory.Move(h.LocalPath("/Working Title"), h.LocalPath("/Final Title"));

        await SyncHarness.WaitUntilAsync(async () => (await h.CloudProjectsAsync()).Single().Title == "Final Title", "cloud project renamed");
        // The rename must change the existing project, not add one.
        Assert.Single(await h.CloudProjectsAsync());
    }

    [Fact]
    public async Task E8_CloudProjectRenameRenamesTheLocalFolder()
    {
        await using var h = await SyncHarness.StartAsync();
        var parent = await h.CreateCloudProjectAsync("Act One");
        var project = await h.CreateCloudProjectAsync("Before", parent.Id);
        var controller = await h.StartControllerAsync();
        await SyncHarness.WaitUntilAsync(() => Directory.Exists(h.LocalPath("/Act One/Before")), "project folder made");

        // The new title also stands in the parent's title.
        Assert.True((await h.Cloud.RenameProjectAsync(project.Id, "Act")).IsSuccess);
        // The scan is triggered directly, so the cloud rename is picked up at once.
        await controller.TriggerCloudScanAsync();

        // Only the child folder is renamed, the parent folder "Act One" stays as it is, and the
        // new title is written into project.fdm.
        await SyncHarness.WaitUntilAsync(() => Directory.Exists(h.LocalPath("/Act One/Act")) && !Directory.Exists(h.LocalPath("/Act One/Before")), "local folder renamed");
        Assert.Contains("\"Act\"", File.ReadAllText(h.LocalPath("/Act One/Act/project.fdm")));

        // A rename seen by the first scan of a new start.
        controller.Stop();
        Assert.True((await h.Cloud.RenameProjectAsync(project.Id, "One")).IsSuccess);
        // StartAsync finishes its first scan before returning, so the folder is already renamed
        // with no wait.
        await controller.StartAsync();
        Assert.True(Directory.Exists(h.LocalPath("/Act One/One")) && !Directory.Exists(h.LocalPath("/Act One/Act")));
    }

    [Fact]
    public async Task FileRenamedWithItsProjectIsMovedOnceAndLaterScansComplete()
    {
        await using var h = await SyncHarness.StartAsync();
        var screenplays = await h.CreateCloudProjectAsync("Screenplays");
        var shorts = await h.CreateCloudProjectAsync("Shorts", screenplays.Id);
        var file = await h.UploadToCloudAsync("short1.fdx", "<fdx/>", shorts.Id);
        var controller = await h.StartControllerAsync();
        await SyncHarness.WaitUntilAsync(() => File.Exists(h.LocalPath("/Screenplays/Shorts/short1.fdx")), "file downloaded");

        // The file and its project are renamed together, so one scan must both rename the file and
        // move it into the renamed folder, leaving no old folder behind.
        Assert.True((await h.Cloud.RenameFileAsync(file.Id, "short-one.fdx")).IsSuccess);
        Assert.True((await h.Cloud.RenameProjectAsync(shorts.Id, "Shorts2")).IsSuccess);
        await controller.TriggerCloudScanAsync();
        await Task.Delay(1000);

        Assert.False(Directory.Exists(h.LocalPath("/Screenplays/Shorts")));
        Assert.Equal(new[] { "short-one.fdx" }, Directory.GetFiles(h.LocalPath("/Screenplays/Shorts2"), "*.fdx").Select(Path.GetFileName));

        // A new local file under the old name is left beside the renamed one, and scans go on.
        h.WriteLocal("/Screenplays/Shorts2/short1.fdx", "another draft");
        // LastSuccessfulCloudSync moving forward shows this scan completed, and the local draft
        // under the old name is neither overwritten nor removed.
        var lastSync = controller.CloudScanner.LastSuccessfulCloudSync;
        await controller.TriggerCloudScanAsync();

        Assert.True(controller.CloudScanner.LastSuccessfulCloudSync > lastSync);
        Assert.Equal("another draft", File.ReadAllText(h.LocalPath("/Screenplays/Shorts2/short1.fdx")));
    }

    [Fact]
    public async Task OneWayLocalScanFollowsCloudRenamesOfFilesAndFolders()
    {
        await using var h = await SyncHarness.StartAsync();
        // Even with one-way sync, the first start renames the local file and folder to follow the
        // cloud renames instead of uploading them under the old names.
        h.Settings.BiDirectionalSync = false;
        var project = await h.CreateCloudProjectAsync("Draft");
        Assert.True((await h.Cloud.RenameProjectAsync(project.Id, "Final")).IsSuccess);
        var file = await h.UploadToCloudAsync("a.txt", "words");
        Assert.True((await h.Cloud.RenameFileAsync(file.Id, "b.txt")).IsSuccess);
        // The local a.txt carries the cloud file's content and time, so it is matched to the
        // renamed cloud file.
        h.WriteLocal("/a.txt", "words", file.UpdatedAt);
        h.WriteLocal("/Draft/scene.txt", "scene");

        var controller = await h.StartControllerAsync();

        Assert.True(File.Exists(h.LocalPath("/b.txt")) && !File.Exists(h.LocalPath("/a.txt")));
        Assert.True(Directory.Exists(h.LocalPath("/Final")) && !Directory.Exists(h.LocalPath("/Draft")));
        Assert.Equal(new[] { "Final" }, (await h.CloudProjectsAsync()).Select(p => p.Title));
        // The moved folder is scanned under its new name.
        Assert.Equal(0, controller.LocalScanner.ErrorsEncountered);
        // The scene file lands in the renamed project, which keeps its original id.
        await SyncHarness.WaitUntilAsync(async () => (await h.CloudFilesAsync()).Any(f => f.Name == "scene.txt" && f.ParentId == project.Id), "file in the moved folder uploaded");
    }

    [Fact]
    public async Task E8_FolderRenamedWhileStoppedIsSeenThroughProjectFdm()
    {
        await using var h = await SyncHarness.StartAsync();
        h.Settings.BiDirectionalSync = false;
        var project = await h.CreateCloudProjectAsync("Old Name");
        // The folder name differs from the project title while project.fdm holds the project id,
        // so the start renames the cloud project to the folder's name.
        h.WriteLocal("/New Name/project.fdm", Metadata(project.Id, "Old Name", ""));

        await h.StartControllerAsync();

        var renamed = Assert.Single(await h.CloudProjectsAsync());
        Assert.Equal("New Name", renamed.Title);
    }

    [Fact]
    public async Task E9_EditedProjectFdmUpdatesTheCloudUnlessTheCloudIsNewer()
    {
        await using var h = await SyncHarness.StartAsync();
        var project = await h.CreateCloudProjectAsync("Story");
        await h.StartControllerAsync();
        var metadataPath = h.LocalPath("/Story/project.fdm");
        await SyncHarness.WaitUntilAsync(() => File.Exists(metadataPath), "project.fdm written");
        // The pause lets the download's writes settle before the test edits project.fdm.
        await Task.Delay(1000);

        // Older than the cloud: not applied.
        File.WriteAllText(metadataPath, Metadata(project.Id, "Story", "stale edit"));
        // Setting the time five minutes before the cloud's UpdatedAt makes the local edit older,
        // so it is not sent.
        File.SetLastWriteTimeUtc(metadataPath, project.UpdatedAt.AddMinutes(-5));
        await Task.Delay(1500);
        Assert.Equal("", (await h.CloudProjectsAsync()).Single().Description);

        // Rewriting the file gives it the current time, newer than the cloud, so this edit is
        // applied.
        File.WriteAllText(metadataPath, Metadata(project.Id, "Story", "edited locally"));

        await SyncHarness.WaitUntilAsync(async () => (await h.CloudProjectsAsync()).Single().Description == "edited locally", "cloud metadata updated");
    }
}
