using System.Text.Json.Serialization;
using LiteDB;

namespace FenreRel;

/// <summary>
/// Base of every cached cloud item; LiteDB keys the stored documents on Id.
/// </summary>
public class CloudItem
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
}

/// <summary>
/// A file in the cloud Vault. A listing can also hold project objects (ObjectType "project"),
/// which carry their name in Title.
/// </summary>
public class CloudFile : CloudItem
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("objectType")]
    public string? ObjectType { get; set; }

    [JsonPropertyName("parentId")]
    public string? ParentId { get; set; }

    /// <summary>
    /// Cloud path such as "/Project/Sub/file.fdx", filled in by CloudFileManager.
    /// </summary>
    [JsonPropertyName("fullPath")]
    public string? FullPath { get; set; }

    /// <summary>
    /// MD5 of the content in lowercase hex.
    /// </summary>
    [JsonPropertyName("checksum")]
    public string? Checksum { get; set; }

    [JsonPropertyName("fileSize")]
    public long FileSize { get; set; }

    [JsonPropertyName("updatedAt")]
    public DateTime UpdatedAt { get; set; }

    [JsonPropertyName("deletedAt")]
    public DateTime? DeletedAt { get; set; }

    [JsonPropertyName("renamedAt")]
    public DateTime? RenamedAt { get; set; }

    /// <summary>
    /// Every name the file has had, oldest first; the last entry is the current name.
    /// </summary>
    [JsonPropertyName("nameHistory")]
    public NameHistoryEntry[]? NameHistory { get; set; }

    /// <summary>
    /// Set by the scanners once the file has been handled in the current scan.
    /// </summary>
    [JsonIgnore]
    public bool Processed { get; set; }
}

public class NameHistoryEntry
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// A project in the cloud Vault, shown locally as a folder.
/// </summary>
public class CloudProject : CloudItem
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("genre")]
    public string? Genre { get; set; }

    [JsonPropertyName("logline")]
    public string? Logline { get; set; }

    /// <summary>
    /// Project image URL.
    /// </summary>
    [JsonPropertyName("image")]
    public string? Image { get; set; }

    /// <summary>
    /// The project image URL under the name the cover art download reads; it is Image itself.
    /// </summary>
    [JsonIgnore]
    [BsonIgnore]
    public string? ImageUrl => Image;

    [JsonPropertyName("parentId")]
    public string? ParentId { get; set; }

    /// <summary>
    /// Cloud path such as "/Project/Sub", filled in by CloudProjectManager.
    /// </summary>
    [JsonPropertyName("fullPath")]
    public string? FullPath { get; set; }

    [JsonPropertyName("updatedAt")]
    public DateTime UpdatedAt { get; set; }

    [JsonPropertyName("deletedAt")]
    public DateTime? DeletedAt { get; set; }

    [JsonPropertyName("renamedAt")]
    public DateTime? RenamedAt { get; set; }

    /// <summary>
    /// Every title the project has had, oldest first; the last entry is the current title.
    /// </summary>
    [JsonPropertyName("titleHistory")]
    public TitleHistoryEntry[]? TitleHistory { get; set; }
}

public class TitleHistoryEntry
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;
}
