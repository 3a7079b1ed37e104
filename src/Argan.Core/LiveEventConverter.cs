/*
 * Converts LiveEvent values to and from a JSON object that carries a "type" string. Reading
 * buffers the whole object into a JsonDocument and switches on that string. Writing
 * pattern-matches the subtype and emits the same strings, so the two tables must stay in step.
 * Record events nest their data under "payload", serialized with the caller's options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Argan.Core;

/// <summary>
/// Custom converter for the discriminated LiveEvent union. The wire shape is pinned explicitly:
///   { "type": "transcript_segment", "payload": { ... } }
///   { "type": "paused" }
///   { "type": "finished", "durationSeconds": 42.5 }
/// Unknown "type" values throw.
/// </summary>
public sealed class LiveEventConverter : JsonConverter<LiveEvent>
{
    /// <summary>
    /// The object is buffered before any lookup, so property order does not matter and "payload"
    /// may come before "type".
    /// </summary>
    public override LiveEvent Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue moves the reader past the whole value, as a converter's Read must do;
        // payloads are deserialized before the document is disposed.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        // A missing "type" key throws KeyNotFoundException from GetProperty, and a non-string
        // value throws InvalidOperationException; this JsonException covers only an explicit null.
        var type = root.GetProperty("type").GetString() ?? throw new JsonException("LiveEvent missing 'type'");
        // Matching is ordinal and case-sensitive, so "Paused" is rejected. For "finished",
        // durationSeconds must be present and numeric: {"type":"finished","durationSeconds":42.5}
        // yields Finished(42.5).
        return type switch
        {
            "transcript_segment" => new LiveEvent.TranscriptSegmentEvent(Payload<TranscriptSegment>(root, options, type)),
            "screenshot" => new LiveEvent.ScreenshotEvent(Payload<Screenshot>(root, options, type)),
            "marker" => new LiveEvent.MarkerEvent(Payload<Marker>(root, options, type)),
            "console_log" => new LiveEvent.ConsoleLogEvent(Payload<ConsoleLog>(root, options, type)),
            "network_request" => new LiveEvent.NetworkRequestEvent(Payload<NetworkRequest>(root, options, type)),
            "paused" => new LiveEvent.Paused(),
            "resumed" => new LiveEvent.Resumed(),
            "finished" => new LiveEvent.Finished(root.GetProperty("durationSeconds").GetDouble()),
            "deleted" => new LiveEvent.Deleted(),
            _ => throw new JsonException($"Unknown LiveEvent type '{type}'"),
        };
    }

    public override void Write(Utf8JsonWriter writer, LiveEvent value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Each case's type string must equal the one Read matches, or a written event cannot be
        // read back.
        switch (value)
        {
            case LiveEvent.TranscriptSegmentEvent e:
                writer.WriteString("type", "transcript_segment");
                WritePayload(writer, e.Segment, options);
                break;
            case LiveEvent.ScreenshotEvent e:
                writer.WriteString("type", "screenshot");
                WritePayload(writer, e.Shot, options);
                break;
            case LiveEvent.MarkerEvent e:
                writer.WriteString("type", "marker");
                WritePayload(writer, e.Marker, options);
                break;
            case LiveEvent.ConsoleLogEvent e:
                writer.WriteString("type", "console_log");
                WritePayload(writer, e.Log, options);
                break;
            case LiveEvent.NetworkRequestEvent e:
                writer.WriteString("type", "network_request");
                WritePayload(writer, e.Request, options);
                break;
            case LiveEvent.Paused:
                writer.WriteString("type", "paused");
                break;
            case LiveEvent.Resumed:
                writer.WriteString("type", "resumed");
                break;
            // Finished is the only event that writes a flat field instead of a payload.
            case LiveEvent.Finished e:
                writer.WriteString("type", "finished");
                writer.WriteNumber("durationSeconds", e.DurationSeconds);
                break;
            case LiveEvent.Deleted:
                writer.WriteString("type", "deleted");
                break;
            // Reached only by a subtype with no case above; the private base constructor limits
            // subtypes to those nested in LiveEvent.
            default:
                throw new JsonException($"Unhandled LiveEvent {value.GetType().Name}");
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// The payload goes under "payload" using the caller's options, so naming and null handling
    /// match the rest of the object.
    /// </summary>
    private static void WritePayload<T>(Utf8JsonWriter writer, T payload, JsonSerializerOptions options)
    {
        writer.WritePropertyName("payload");
        JsonSerializer.Serialize(writer, payload, options);
    }

    /// <summary>
    /// A "payload" that is JSON null deserializes to null and throws JsonException here; a missing
    /// key throws KeyNotFoundException instead.
    /// </summary>
    private static T Payload<T>(JsonElement root, JsonSerializerOptions options, string type)
        => JsonSerializer.Deserialize<T>(root.GetProperty("payload"), options)
           ?? throw new JsonException($"LiveEvent '{type}' missing payload");
}
