using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace FenreRel;

/// <summary>
/// One page or listing of cloud files under a path. TotalCount is set separately and may differ
/// from Files.Count.
/// </summary>
public class FileListResult
{
    public string Path { get; set; } = string.Empty;
    /// <summary>
    /// Every instance starts with a list of its own, so adding to Files on one result leaves the
    /// others alone.
    /// </summary>
    public List<CloudFile> Files { get; set; } = [];
    public int TotalCount { get; set; }
}

/// <summary>
/// Recorded state of a synced file: content checksum, size and times, plus a version number.
/// </summary>
public class FileManifest
{
    public string Path { get; set; } = string.Empty;
    public string Checksum { get; set; } = string.Empty;
    public long Size { get; set; }
    public DateTime LastModified { get; set; }
    public DateTime LastSynced { get; set; }
    public int Version { get; set; }
}

public class FileUploadResult
{
    public string RemotePath { get; set; } = string.Empty;
    public string Checksum { get; set; } = string.Empty;
    public long Size { get; set; }
    public DateTime UploadedAt { get; set; }
}
