using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenreRel;

/// <summary>
/// A generic JsonConverter that deserializes a JSON object property-by-property.
/// Unknown, null, or invalid properties are silently skipped and left at their default values.
/// </summary>
/// <typeparam name="T">The type to deserialize. Must be a class with a parameterless constructor.</typeparam>
public class FaultTolerantConverter<T> : JsonConverter<T> where T : new()
{
    /// <summary>
    /// Null JSON gives default(T). Any other token that is not an object still throws, so only
    /// property values are tolerated when they are bad.
    /// </summary>
    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return default;
        }

        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException($"Expected StartObject token, got {reader.TokenType}");
        }

        var result = new T();
        var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
        // Name lookup ignores case whatever the options say, so "Id" and "id" map to the same
        // property.
        var propertyMap = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);

        // Map JSON property names to C# property info
        foreach (var prop in properties)
        {
            var jsonAttr = prop.GetCustomAttribute<JsonPropertyNameAttribute>();
            var jsonName = jsonAttr?.Name ?? prop.Name;
            // If two properties resolve to the same JSON name, the one enumerated later wins.
            propertyMap[jsonName] = prop;
        }

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                break;
            }

            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                // Reaching this means the reader is out of step, and that is not tolerated.
                throw new JsonException($"Expected PropertyName token, got {reader.TokenType}");
            }

            var propertyName = reader.GetString() ?? string.Empty;
            reader.Read();

            if (propertyMap.TryGetValue(propertyName, out var propertyInfo))
            {
                try
                {
                    // This nested call reuses options, so a property of a type the factory also
                    // handles is read tolerantly as well.
                    var value = JsonSerializer.Deserialize(ref reader, propertyInfo.PropertyType, options);
                    // A read-only property still has its value consumed, so the reader stays
                    // aligned.
                    if (propertyInfo.CanWrite)
                    {
                        propertyInfo.SetValue(result, value);
                    }
                }
                catch (JsonException ex)
                {
                    // Log and skip invalid property value - keep default
                    ActivityLog.LogDebug($"FaultTolerantConverter: Skipping property '{propertyName}' on {typeof(T).Name}: {ex.Message}");
                    // The reader may already be partway into the failed value; SkipValue only
                    // walks forward from a Start token, so the outcome depends on where the
                    // failure stopped.
                    SkipValue(ref reader);
                }
            }
            else
            {
                // Unknown property - skip it
                SkipValue(ref reader);
            }
        }

        return result;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        // Serialize using default behavior (strict mode for writes)
        // Create new options without this converter to avoid recursion
        var strictOptions = GetOptionsWithoutThisConverter(options);
        // Writing goes through options that lack this converter, because handing the same options
        // back would return here without end.
        JsonSerializer.Serialize(writer, value, typeof(T), strictOptions);
    }

    /// <summary>
    /// Leaves the reader on the last token of the value, which is what the Read loop expects before
    /// its next Read call.
    /// </summary>
    private static void SkipValue(ref Utf8JsonReader reader)
    {
        if (reader.TokenType == JsonTokenType.StartObject ||
            reader.TokenType == JsonTokenType.StartArray)
        {
            // Depth starts at 1 for the opening token already consumed; the loop stops on its
            // matching End token.
            var depth = 1;
            while (depth > 0 && reader.Read())
            {
                if (reader.TokenType == JsonTokenType.StartObject ||
                    reader.TokenType == JsonTokenType.StartArray)
                {
                    depth++;
                }
                else if (reader.TokenType == JsonTokenType.EndObject ||
                         reader.TokenType == JsonTokenType.EndArray)
                {
                    depth--;
                }
            }
        }
        // For primitive values, they're already consumed
    }

    /// <summary>
    /// Only three settings are copied; every other option reverts to its default for writes.
    /// </summary>
    private static JsonSerializerOptions GetOptionsWithoutThisConverter(JsonSerializerOptions options)
    {
        var newOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = options.PropertyNameCaseInsensitive,
            PropertyNamingPolicy = options.PropertyNamingPolicy,
            WriteIndented = options.WriteIndented
        };

        foreach (var converter in options.Converters)
        {
            // A direct FaultTolerantConverter<T> and the factory that produces it are both left
            // out, so the strict write never comes back here.
            if (converter is not FaultTolerantConverter<T> and not FaultTolerantConverterFactory)
            {
                newOptions.Converters.Add(converter);
            }
        }

        return newOptions;
    }
}
