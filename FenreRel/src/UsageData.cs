using System.Text.Json.Serialization;

namespace FenreRel;

/// <summary>
/// Storage used by the account and the quota it may use.
/// </summary>
public class UsageData
{
    [JsonPropertyName("storage")]
    public StorageUsage? Storage { get; set; }

    /// <summary>
    /// Bytes the account may store.
    /// </summary>
    [JsonPropertyName("quota")]
    public long Quota { get; set; }
}

/// <summary>
/// The Vault part of the storage usage.
/// </summary>
public class VaultUsage
{
}
