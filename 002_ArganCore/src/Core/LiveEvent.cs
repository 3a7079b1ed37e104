namespace Argan.Core;

/// <summary>Closed set of events emitted by a recording session while it runs.</summary>
public abstract record LiveEvent
{
    private LiveEvent() { }

    public sealed record TranscriptSegmentEvent(TranscriptSegment Segment) : LiveEvent;
    public sealed record ScreenshotEvent(Screenshot Shot) : LiveEvent;
    public sealed record MarkerEvent(Marker Marker) : LiveEvent;
    public sealed record ConsoleLogEvent(ConsoleLog Log) : LiveEvent;
    public sealed record NetworkRequestEvent(NetworkRequest Request) : LiveEvent;
    public sealed record Paused : LiveEvent;
    public sealed record Resumed : LiveEvent;
    public sealed record Finished(double DurationSeconds) : LiveEvent;
    public sealed record Deleted : LiveEvent;
}
