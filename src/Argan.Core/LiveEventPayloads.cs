/*
 * Immutable records with value equality describing screenshots, transcript segments, markers and
 * console log entries, each tied to a session by SessionId.
 */
namespace Argan.Core
{
    /// <summary>
    /// Only the last four members default to null, so a screenshot can be created from its
    /// identifiers, sequence number and timestamp alone.
    /// </summary>
    public sealed record Screenshot(
        string Id,
        string SessionId,
        int SequenceNumber,
        double Timestamp,
        string? Key = null,
        string? Annotation = null,
        Severity? Severity = null,
        string? ImageBase64 = null
    );
    /// <summary>
    /// Confidence is nullable but has no default, so every construction must pass it explicitly,
    /// even as null.
    /// </summary>
    public sealed record TranscriptSegment(
        string Id,
        string SessionId,
        double StartTime,
        double EndTime,
        string Content,
        double? Confidence,
        string Source
    );
    public sealed record Marker(
        string Id,
        string SessionId,
        double Timestamp,
        string? Note = null,
        Severity? Severity = null
    );
    public sealed record ConsoleLog(
        string Id,
        string SessionId,
        double Timestamp,
        ConsoleLevel Level,
        string Text,
        string? Url,
        int? LineNumber,
        string Source
    );
}
