using System.Text.Json;
using System.Text.Json.Serialization;

namespace Platform.Data;

/// <summary>The serializer options every stored JSON column is written and read back with.</summary>
public static class Json
{
    /// <summary>
    /// Enums are stored as names, such as "GuidedSweep", not numbers.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };
}
