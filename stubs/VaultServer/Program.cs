// Stand-in for the Vault server, which can't be had here. It keeps projects and files in memory
// and does the real work of each call the client's ApiClient makes. The sign-in service is not
// rebuilt: /account/sign-in issues a token at once and redirects back with it.
// Start: dotnet run --project stubs/VaultServer -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text.Json;

namespace VaultServer;

public static class Program
{
    public static void Main(string[] args) => VaultApp.Create(args).Run();
}

/// <summary>
/// What projects and files share; DeletedAt set means the item is in the trash.
/// </summary>
public class StoredItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? DeletedAt { get; set; }
    public DateTime? RenamedAt { get; set; }
}

public class StoredProject : StoredItem
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? Genre { get; set; }
    public string? Logline { get; set; }
    public string? Image { get; set; }
    public string? ParentId { get; set; }
    public List<string> TitleHistory { get; } = new();
}

public class StoredFile : StoredItem
{
    public string Name { get; set; } = string.Empty;
    public string? ParentId { get; set; }
    public byte[] Content { get; set; } = [];
    public List<string> NameHistory { get; } = new();
    public string Checksum => Convert.ToHexString(MD5.HashData(Content)).ToLowerInvariant();
}

/// <summary>
/// The whole state of the stand-in; every access holds Lock.
/// </summary>
public class VaultStore
{
    public object Lock { get; } = new();
    public Dictionary<string, StoredProject> Projects { get; } = new();
    public Dictionary<string, StoredFile> Files { get; } = new();
    public HashSet<string> Tokens { get; } = new();
    public long Quota { get; set; } = 1L << 30;

    /// <summary>
    /// A project counts as deleted when it or one of its parents is in the trash.
    /// </summary>
    public DateTime? EffectiveDeletedAt(string? projectId)
    {
        for (var id = projectId; id != null && Projects.TryGetValue(id, out var project); id = project.ParentId)
        {
            if (project.DeletedAt.HasValue)
                return project.DeletedAt;
        }
        return null;
    }

    public object ToJson(StoredProject p) => new
    {
        id = p.Id, objectType = "project", title = p.Title, description = p.Description, genre = p.Genre,
        logline = p.Logline, image = p.Image, parentId = p.ParentId, updatedAt = p.UpdatedAt,
        deletedAt = EffectiveDeletedAt(p.Id), renamedAt = p.RenamedAt,
        titleHistory = p.TitleHistory.Select(t => new { title = t })
    };

    public object ToJson(StoredFile f) => new
    {
        id = f.Id, objectType = "file", name = f.Name, parentId = f.ParentId, checksum = f.Checksum,
        fileSize = f.Content.LongLength, updatedAt = f.UpdatedAt,
        deletedAt = f.DeletedAt ?? EffectiveDeletedAt(f.ParentId), renamedAt = f.RenamedAt,
        nameHistory = f.NameHistory.Select(n => new { name = n })
    };

    public object UploadResult(StoredFile f) => new
    {
        id = f.Id, remotePath = "/" + f.Name, checksum = f.Checksum, size = f.Content.LongLength, uploadedAt = DateTime.UtcNow
    };

    public bool IsLiveProject(string? id) => id == null || (Projects.ContainsKey(id) && EffectiveDeletedAt(id) == null);
}

public record RenameRequest(string? Name, string? Title);
public record ProjectRequest(string? Title, string? ParentId, string? Description, string? Genre, string? Logline, string? Image);

public static class VaultApp
{
    public static WebApplication Create(string[] args, VaultStore? store = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var vault = store ?? new VaultStore();

        // Every /api call needs a token this server issued.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/api"))
            {
                var header = context.Request.Headers.Authorization.ToString();
                var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..] : string.Empty;
                bool known;
                lock (vault.Lock) known = vault.Tokens.Contains(token);
                if (!known)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsJsonAsync(new { message = "Not signed in." });
                    return;
                }
            }
            await next();
        });

        MapPages(app, vault);
        MapFiles(app, vault);
        MapProjects(app, vault);
        MapTrash(app, vault, "/api/files", "File", id => vault.Files.GetValueOrDefault(id));
        MapTrash(app, vault, "/api/projects", "Project", id => vault.Projects.GetValueOrDefault(id));
        return app;
    }

    private static IResult NotFound(string what) => Results.NotFound(new { message = what + " not found." });

    private static IResult FileBytes(VaultStore vault, string id)
    {
        lock (vault.Lock)
            return vault.Files.TryGetValue(id, out var file) ? Results.Bytes(file.Content, "application/octet-stream") : NotFound("File");
    }

    private static void MapPages(WebApplication app, VaultStore vault)
    {
        app.MapGet("/", () => Results.Text("Vault stand-in is running."));
        app.MapGet("/vault", () => Results.Content("<html><head><title>Vault</title></head><body><h1>Vault</h1></body></html>", "text/html"));
        app.MapGet("/onboard/Initial", () => Results.Content("<html><head><title>Welcome</title></head><body><h1>Welcome to the Vault</h1></body></html>", "text/html"));

        // Not a sign-in service: a token is issued at once and handed back to return_to.
        app.MapGet("/account/sign-in", (string? return_to) =>
        {
            var token = Guid.NewGuid().ToString("N");
            var refreshToken = Guid.NewGuid().ToString("N");
            lock (vault.Lock) vault.Tokens.Add(token);
            if (string.IsNullOrEmpty(return_to))
                return Results.Content($"<html><head><title>Signed in</title></head><body>Token: {token}</body></html>", "text/html");
            var separator = return_to.Contains('?') ? '&' : '?';
            return Results.Redirect($"{return_to}{separator}token={token}&refresh_token={refreshToken}");
        });

        // Public link to a stored file's bytes, as used for project images.
        app.MapGet("/public/files/{id}", (string id) => FileBytes(vault, id));

        app.MapGet("/api/usage", () =>
        {
            lock (vault.Lock)
            {
                var total = vault.Files.Values.Sum(f => f.Content.LongLength);
                var now = DateTime.UtcNow;
                return Results.Json(new
                {
                    usage = new
                    {
                        storage = new { vault = new { total }, templates = 0, editor = 0, total, computedAt = now, updatedAt = now },
                        quota = vault.Quota
                    }
                });
            }
        });

        app.MapGet("/api/trash", () =>
        {
            lock (vault.Lock)
            {
                var items = vault.Files.Values.Where(f => f.DeletedAt.HasValue)
                    .Select(f => new { id = "trash-" + f.Id, trashedAt = f.DeletedAt, targetType = "file", targetId = f.Id, userId = "user", target = vault.ToJson(f) })
                    .Concat(vault.Projects.Values.Where(p => p.DeletedAt.HasValue)
                    .Select(p => new { id = "trash-" + p.Id, trashedAt = p.DeletedAt, targetType = "project", targetId = p.Id, userId = "user", target = vault.ToJson(p) }))
                    .ToList();
                return Results.Json(new { items, totalCount = items.Count });
            }
        });
    }

    private static void MapFiles(WebApplication app, VaultStore vault)
    {
        app.MapGet("/api/files", (string? parentId) =>
        {
            lock (vault.Lock)
            {
                var files = vault.Files.Values.Where(f => parentId == null || f.ParentId == parentId).Select(vault.ToJson).ToList();
                return Results.Json(new { files, totalCount = files.Count });
            }
        });

        app.MapGet("/api/files/{id}/download", (string id) => FileBytes(vault, id));

        app.MapPost("/api/files", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var upload = form.Files["file"];
            if (upload == null)
                return Results.BadRequest(new { message = "No file sent." });
            var content = await ReadAllAsync(upload);
            string? parentId = form["parentId"].FirstOrDefault();
            lock (vault.Lock)
            {
                if (!vault.IsLiveProject(parentId))
                    return NotFound("Project");
                var file = new StoredFile { Name = upload.FileName, ParentId = parentId, Content = content, UpdatedAt = ParseTime(form["lastModified"]) };
                file.NameHistory.Add(file.Name);
                vault.Files[file.Id] = file;
                return Results.Json(vault.UploadResult(file));
            }
        }).DisableAntiforgery();

        app.MapPut("/api/files/{id}/content", async (string id, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var upload = form.Files["file"];
            if (upload == null)
                return Results.BadRequest(new { message = "No file sent." });
            var content = await ReadAllAsync(upload);
            string? parentId = form["parentId"].FirstOrDefault();
            lock (vault.Lock)
            {
                if (!vault.Files.TryGetValue(id, out var file))
                    return NotFound("File");
                if (parentId != null && !vault.IsLiveProject(parentId))
                    return NotFound("Project");
                file.Content = content;
                file.UpdatedAt = ParseTime(form["lastModified"]);
                file.ParentId = parentId ?? file.ParentId;
                return Results.Json(vault.UploadResult(file));
            }
        }).DisableAntiforgery();

        app.MapMethods("/api/files/{id}", ["PATCH"], (string id, RenameRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name))
                return Results.BadRequest(new { message = "A name is needed." });
            lock (vault.Lock)
            {
                if (!vault.Files.TryGetValue(id, out var file))
                    return NotFound("File");
                if (file.Name != body.Name)
                {
                    file.Name = body.Name;
                    file.NameHistory.Add(body.Name);
                    file.RenamedAt = DateTime.UtcNow;
                }
                return Results.Json(vault.ToJson(file));
            }
        });
    }

    private static void MapProjects(WebApplication app, VaultStore vault)
    {
        app.MapGet("/api/projects", (string? parentId) =>
        {
            lock (vault.Lock)
            {
                var projects = vault.Projects.Values.Where(p => parentId == null || p.ParentId == parentId).Select(vault.ToJson).ToList();
                return Results.Json(new { projects, totalCount = projects.Count });
            }
        });

        app.MapPost("/api/projects", (ProjectRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Title))
                return Results.BadRequest(new { message = "A title is needed." });
            lock (vault.Lock)
            {
                if (!vault.IsLiveProject(body.ParentId))
                    return NotFound("Parent project");
                var project = new StoredProject { Title = body.Title, ParentId = body.ParentId };
                project.TitleHistory.Add(project.Title);
                vault.Projects[project.Id] = project;
                return Results.Json(vault.ToJson(project));
            }
        });

        app.MapMethods("/api/projects/{id}", ["PATCH"], (string id, RenameRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Title))
                return Results.BadRequest(new { message = "A title is needed." });
            lock (vault.Lock)
            {
                if (!vault.Projects.TryGetValue(id, out var project))
                    return NotFound("Project");
                Retitle(project, body.Title);
                return Results.Json(vault.ToJson(project));
            }
        });

        app.MapPut("/api/projects/{id}", (string id, ProjectRequest body) =>
        {
            lock (vault.Lock)
            {
                if (!vault.Projects.TryGetValue(id, out var project))
                    return NotFound("Project");
                if (!string.IsNullOrWhiteSpace(body.Title))
                    Retitle(project, body.Title);
                project.Description = body.Description ?? string.Empty;
                project.Genre = body.Genre;
                project.Logline = body.Logline;
                project.Image = body.Image;
                project.UpdatedAt = DateTime.UtcNow;
                return Results.Json(vault.ToJson(project));
            }
        });
    }

    /// <summary>
    /// Delete moves an item to the trash; restore takes it out again.
    /// </summary>
    private static void MapTrash(WebApplication app, VaultStore vault, string route, string what, Func<string, StoredItem?> find)
    {
        app.MapDelete(route + "/{id}", (string id) =>
        {
            lock (vault.Lock)
            {
                if (find(id) is not { } item)
                    return NotFound(what);
                item.DeletedAt ??= DateTime.UtcNow;
                return Results.Ok(new { message = "Moved to trash." });
            }
        });

        app.MapPost(route + "/{id}/restore", (string id) =>
        {
            lock (vault.Lock)
            {
                if (find(id) is not { } item)
                    return NotFound(what);
                item.DeletedAt = null;
                return Results.Ok(new { message = "Restored." });
            }
        });
    }

    private static void Retitle(StoredProject project, string title)
    {
        if (project.Title == title)
            return;
        project.Title = title;
        project.TitleHistory.Add(title);
        project.RenamedAt = DateTime.UtcNow;
    }

    private static async Task<byte[]> ReadAllAsync(IFormFile upload)
    {
        using var stream = new MemoryStream();
        await upload.CopyToAsync(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// The client's last-write time becomes updatedAt; without one, now.
    /// </summary>
    private static DateTime ParseTime(string? value)
        => DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var time)
            ? time.ToUniversalTime()
            : DateTime.UtcNow;
}
