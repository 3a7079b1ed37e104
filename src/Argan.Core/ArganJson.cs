using System.Text.Json;
using System.Text.Json.Serialization;

namespace Argan.Core;

/// <summary>
/// Shared JsonSerializerOptions so every Argan component writes and reads the same wire format.
/// Also registers the LiveEvent converter.
/// </summary>
public static class ArganJson
{
    /// <summary>
    /// Built once and shared; the options become read-only after first use, so converters must be
    /// registered here rather than added later.
    /// </summary>
    public static readonly JsonSerializerOptions Options = Create();

    private static JsonSerializerOptions Create() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase),
            new LiveEventConverter(),
        },
    };
}
