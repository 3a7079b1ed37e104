using System.Text.Json;

namespace Argan.Core.Diagnostics;

/// <summary>Null-tolerant property access for CDP messages, whose fields are often absent.</summary>
internal static class JsonElementExtensions
{
    /// <summary>
    /// Non-object elements give null instead of the InvalidOperationException that TryGetProperty
    /// throws on them.
    /// </summary>
    public static JsonElement? GetOrNull(this JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : null;

    /// <summary>
    /// A property that exists but is not a string also gives null.
    /// </summary>
    public static string? GetStringOrNull(this JsonElement element, string name)
        => element.GetOrNull(name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
}
