using System.Linq;
using System.Text.Json;

namespace Argan.Core.Diagnostics;

/// <summary>
/// Turns the CDP console, exception and browser-log events into <see cref="CapturedConsoleLog"/>s,
/// redacted before they leave (<see cref="DiagnosticsRedactor"/>).
/// </summary>
public static class CdpEventParser
{
    /// <summary>Runtime.consoleAPICalled: a console.* call of the page.</summary>
    public static CapturedConsoleLog? ParseConsoleApiCalled(JsonElement p)
    {
        // "assert" counts as Error. A missing or unrecognised type becomes Log.
        var level = p.GetStringOrNull("type") switch
        {
            "info" => CapturedConsoleLevel.Info,
            "warning" => CapturedConsoleLevel.Warn,
            "error" or "assert" => CapturedConsoleLevel.Error,
            "debug" => CapturedConsoleLevel.Debug,
            _ => CapturedConsoleLevel.Log,
        };
        // Arguments with no text form are dropped. Without an args array the message is empty, and
        // Build then returns null.
        var args = p.GetOrNull("args") is { ValueKind: JsonValueKind.Array } array
            ? array.EnumerateArray().Select(ArgText).OfType<string>()
            : Enumerable.Empty<string>();
        var frames = p.GetOrNull("stackTrace")?.GetOrNull("callFrames");
        // Only the top stack frame supplies the url and line.
        var firstFrame = frames is { ValueKind: JsonValueKind.Array } f && f.GetArrayLength() > 0 ? f[0] : (JsonElement?)null;
        return Build(level, string.Join(' ', args), firstFrame, CapturedConsoleSource.Console);
    }

    /// <summary>Runtime.exceptionThrown: an uncaught exception of the page.</summary>
    public static CapturedConsoleLog? ParseExceptionThrown(JsonElement p)
    {
        if (p.GetOrNull("exceptionDetails") is not { } details) return null;
        // Prefers the thrown value's description over the generic exception text.
        var text = details.GetOrNull("exception")?.GetStringOrNull("description") ?? details.GetStringOrNull("text");
        // exceptionDetails itself carries the url and lineNumber.
        return Build(CapturedConsoleLevel.Error, text, details, CapturedConsoleSource.Exception);
    }

    /// <summary>Log.entryAdded: a message of the browser itself (network errors, interventions).</summary>
    public static CapturedConsoleLog? ParseLogEntry(JsonElement p)
    {
        if (p.GetOrNull("entry") is not { } entry) return null;
        var level = entry.GetStringOrNull("level") switch
        {
            "verbose" => CapturedConsoleLevel.Debug,
            "info" => CapturedConsoleLevel.Info,
            "warning" => CapturedConsoleLevel.Warn,
            "error" => CapturedConsoleLevel.Error,
            _ => CapturedConsoleLevel.Log,
        };
        return Build(level, entry.GetStringOrNull("text"), entry, CapturedConsoleSource.Browser);
    }

    /// <summary>
    /// A string value comes out unquoted. Any other value, JSON null included, comes out as raw
    /// JSON such as 42 or true. With no value the description is used, and it may be null.
    /// </summary>
    private static string? ArgText(JsonElement arg) => arg.GetOrNull("value") switch
    {
        { ValueKind: JsonValueKind.String } s => s.GetString(),
        { } v => v.GetRawText(),
        null => arg.GetStringOrNull("description"),
    };

    // A call frame, exceptionDetails and a log entry all name their place "url" and (0-based) "lineNumber".
    private static CapturedConsoleLog? Build(CapturedConsoleLevel level, string? text, JsonElement? place, CapturedConsoleSource source)
    {
        // A missing or empty text yields no log at all, whatever the level.
        if (string.IsNullOrEmpty(text)) return null;
        var url = place?.GetStringOrNull("url");
        int? line = place?.GetOrNull("lineNumber") is { ValueKind: JsonValueKind.Number } n ? n.GetInt32() + 1 : null;
        return new CapturedConsoleLog(level, DiagnosticsRedactor.RedactText(text),
            string.IsNullOrEmpty(url) ? null : DiagnosticsRedactor.RedactUrl(url), line, source, null);
    }
}
