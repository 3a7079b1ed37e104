using System.Text.Json.Serialization;

namespace Argan.Core;

/// <summary>
/// One event in the sidecar's stdout stream. The wire format uses an explicit "type" discriminator:
///   { "type": "transcript_segment", "payload": { ... } }
///   { "type": "paused" }
///   { "type": "finished", "durationSeconds": 42.5 }
///   { "type": "screenshot", "payload": { ... } }
/// </summary>
[JsonConverter(typeof(LiveEventConverter))]
public abstract record LiveEvent
{
    private LiveEvent() { }

    public sealed record TranscriptSegmentEvent(TranscriptSegment Segment) : LiveEvent;

    public sealed record ScreenshotEvent(Screenshot Shot) : LiveEvent;

    public sealed record MarkerEvent(Marker Marker) : LiveEvent;

    public sealed record ConsoleLogEvent(ConsoleLog Log) : LiveEvent;

    public sealed record NetworkRequestEvent(NetworkRequest Request) : LiveEvent;

    public sealed record Paused() : LiveEvent;

    public sealed record Resumed() : LiveEvent;

    public sealed record Finished(double DurationSeconds) : LiveEvent;

    public sealed record Deleted() : LiveEvent;
}
