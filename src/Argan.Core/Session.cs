/*
 * Immutable records for a session and its embedded capture target: kind, identifier and label.
 */
using System.Text.Json.Serialization;

namespace Argan.Core;

/// <summary>Minimal embedded form attached to a Session.</summary>
public sealed record CaptureTargetMeta(
    CaptureKind Kind,
    string Identifier,
    string Label);

/// <summary>
/// AppUrl and VideoKey may be null; CaptureTarget may not.
/// </summary>
public sealed record Session(
    string Id,
    string ScenarioId,
    SessionStatus Status,
    string? AppUrl,
    CaptureTargetMeta CaptureTarget,
    double DurationSeconds,
    string? VideoKey);
