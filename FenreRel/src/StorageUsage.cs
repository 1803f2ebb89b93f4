/*
 * Maps a JSON storage-usage object through the explicit camelCase names in JsonPropertyName.
 * ComputedAt and UpdatedAt are nullable, so missing timestamps deserialize as null.
 */
using System;
using System.Text.Json.Serialization;

namespace FenreRel;

public class StorageUsage
{
    [JsonPropertyName("vault")]
    public VaultUsage Vault { get; set; }

    [JsonPropertyName("templates")]
    public long Templates { get; set; }

    [JsonPropertyName("editor")]
    public long Editor { get; set; }

    [JsonPropertyName("total")]
    public long Total { get; set; }

    [JsonPropertyName("computedAt")]
    public DateTime? ComputedAt { get; set; }

    [JsonPropertyName("updatedAt")]
    public DateTime? UpdatedAt { get; set; }
}
