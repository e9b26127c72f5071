using System.Text.Json;
using System.Text.Json.Serialization;

namespace Platform.Broker.Contracts;

/// <summary>One JSON object per line, enums as text. Both sides use this.</summary>
public static class BrokerWire
{
    /// <summary>
    /// Enums travel as names, such as "MsiUninstall", not numbers.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);
    public static T? Read<T>(string line) => JsonSerializer.Deserialize<T>(line, Options);
}
