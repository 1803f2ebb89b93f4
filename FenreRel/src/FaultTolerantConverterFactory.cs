using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenreRel;

/// <summary>
/// A JsonConverterFactory that creates fault-tolerant converters for specific DTO types.
/// Use this to automatically skip unknown, null, or invalid JSON properties while keeping defaults.
/// </summary>
public class FaultTolerantConverterFactory : JsonConverterFactory
{
    /// <summary>
    /// Only the exact types listed here are handled; derived types are not matched.
    /// </summary>
    private readonly HashSet<Type> _typesToHandle;

    public FaultTolerantConverterFactory(params Type[] types)
    {
        _typesToHandle = new HashSet<Type>(types);
    }

    public override bool CanConvert(Type typeToConvert)
    {
        return _typesToHandle.Contains(typeToConvert);
    }

    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        var converterType = typeof(FaultTolerantConverter<>).MakeGenericType(typeToConvert);
        // T needs a parameterless constructor, so a listed type without one makes MakeGenericType
        // throw here.
        return (JsonConverter?)Activator.CreateInstance(converterType);
    }
}
