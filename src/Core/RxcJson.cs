using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvroNex.Core;

/// <summary>Hem hat üzerindeki mesajlar hem servers.json için tek JSON ayarı.</summary>
public static class RxcJson
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };
}
