/*
 * Models a trash record that points at a trashed cloud item, and converts it to and from JSON by
 * hand. The nested target is read as a project or a file depending on the record's targetType.
 * Reading buffers the target until the whole object has been seen, then deserializes it. Writing
 * emits the same property names and serializes the target with its runtime type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenreRel;

/// <summary>
/// The attribute sends every serialization of this type through CloudTrashConverter, which spells
/// out the property names itself rather than using the JsonPropertyName attributes below.
/// </summary>
[JsonConverter(typeof(CloudTrashConverter))]
public class CloudTrash
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("trashedAt")]
    public DateTime TrashedAt { get; set; }

    [JsonPropertyName("targetType")]
    public string TargetType { get; set; } = string.Empty;

    [JsonPropertyName("targetId")]
    public string TargetId { get; set; } = string.Empty;

    [JsonPropertyName("userId")]
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// Target has no JSON name attribute; the converter reads and writes it as "target", and a
    /// missing or null target leaves it null.
    /// </summary>
    public CloudItem? Target { get; set; }
}

public class CloudTrashConverter : JsonConverter<CloudTrash>
{
    public override CloudTrash? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Any token other than an object start yields null without reading further.
        if (reader.TokenType != JsonTokenType.StartObject)
            return null;

        var trash = new CloudTrash();
        JsonElement? targetElement = null;

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
                break;

            if (reader.TokenType != JsonTokenType.PropertyName)
                continue;

            var property = reader.GetString() ?? string.Empty;
            // Moves from the property name onto its value, so each case below reads the value
            // token.
            reader.Read();

            switch (property)
            {
                case "id":
                    trash.Id = reader.GetString() ?? string.Empty;
                    break;
                case "trashedAt":
                    // A trashedAt that is not a string, e.g. null, leaves TrashedAt at its default
                    // value.
                    if (reader.TokenType == JsonTokenType.String)
                        trash.TrashedAt = reader.GetDateTime();
                    break;
                case "targetType":
                    trash.TargetType = reader.GetString() ?? string.Empty;
                    break;
                case "targetId":
                    trash.TargetId = reader.GetString() ?? string.Empty;
                    break;
                case "userId":
                    trash.UserId = reader.GetString() ?? string.Empty;
                    break;
                case "target":
                    if (reader.TokenType != JsonTokenType.Null)
                        targetElement = JsonElement.ParseValue(ref reader);
                    break;
                default:
                    reader.Skip();
                    break;
            }
        }

        if (targetElement.HasValue)
        {
            var rawText = targetElement.Value.GetRawText();
            // Only an exact, case-sensitive "project" gives a CloudProject; any other value,
            // including an empty one, gives a CloudFile.
            trash.Target = trash.TargetType switch
            {
                "project" => JsonSerializer.Deserialize<CloudProject>(rawText, options),
                _ => JsonSerializer.Deserialize<CloudFile>(rawText, options)
            };
        }

        return trash;
    }

    public override void Write(Utf8JsonWriter writer, CloudTrash value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("id", value.Id);
        // WriteString with a DateTime writes an ISO 8601 string, which GetDateTime in Read
        // accepts.
        writer.WriteString("trashedAt", value.TrashedAt);
        writer.WriteString("targetType", value.TargetType);
        writer.WriteString("targetId", value.TargetId);
        writer.WriteString("userId", value.UserId);

        if (value.Target != null)
        {
            writer.WritePropertyName("target");
            // Serializing with the runtime type writes the members of CloudProject or CloudFile,
            // not just those of the declared CloudItem.
            JsonSerializer.Serialize(writer, value.Target, value.Target.GetType(), options);
        }

        writer.WriteEndObject();
    }
}
