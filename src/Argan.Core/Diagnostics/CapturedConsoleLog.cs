namespace Argan.Core.Diagnostics;

/// <summary>
/// A browser console log captured from the reviewer's tested page.
/// </summary>
public sealed record CapturedConsoleLog(
    CapturedConsoleLevel Level,
    string Text,
    string? Url,
    int? LineNumber,
    CapturedConsoleSource Source,
    double? MonotonicSeconds);
