using System.Collections.Generic;
using System.Text.Json;

namespace Argan.Core.Diagnostics;

/// <summary>
/// Joins the CDP Network.* events of one request (by requestId) into a <see cref="CapturedNetworkRequest"/>,
/// handed out when the request ends if it failed or got an HTTP error status. Not thread-safe: the
/// owner serialises calls.
/// </summary>
public sealed class NetworkAssembler
{
    /// <summary>
    /// Keyed by requestId. Entries leave only through End, so a request that never finishes or
    /// fails stays here and is counted by InflightCount.
    /// </summary>
    private readonly Dictionary<string, CapturedNetworkRequest> _inflight = new();

    public int InflightCount => _inflight.Count;

    public void RequestWillBeSent(JsonElement p)
    {
        // Events without an id or a request object are ignored. A repeated requestId replaces the
        // earlier entry, including its start time.
        if (p.GetStringOrNull("requestId") is not { } id || p.GetOrNull("request") is not { } request) return;
        _inflight[id] = new CapturedNetworkRequest(
            RequestId: id,
            Method: request.GetStringOrNull("method") ?? "GET",
            Url: DiagnosticsRedactor.RedactUrl(request.GetStringOrNull("url") ?? ""),
            ResourceType: p.GetStringOrNull("type"),
            Status: null,
            MimeType: null,
            DurationMs: null,
            Failed: false,
            ErrorText: null,
            StartMonotonicSeconds: Number(p, "timestamp"),
            RequestHeaders: Headers(request));
    }

    public void ResponseReceived(JsonElement p)
    {
        // A response for a request not in flight is ignored.
        if (p.GetStringOrNull("requestId") is not { } id || !_inflight.TryGetValue(id, out var r)
            || p.GetOrNull("response") is not { } response) return;
        _inflight[id] = r with
        {
            Status = (int?)Number(response, "status"),
            MimeType = response.GetStringOrNull("mimeType"),
            ResponseHeaders = Headers(response),
            ResponseSize = (int?)Number(response, "encodedDataLength"),
        };
    }

    /// <summary>The request, when it ended with an HTTP error status (400 or more); else null.</summary>
    public CapturedNetworkRequest? LoadingFinished(JsonElement p)
    {
        var r = End(p);
        // Always removes the entry. It is returned only for status 400 or more, so a missing
        // status drops it. The finish event's encodedDataLength wins over the response's value
        // when present.
        return r is { Status: >= 400 } ? r with { ResponseSize = (int?)Number(p, "encodedDataLength") ?? r.ResponseSize } : null;
    }

    /// <summary>The request, failed or blocked; null for an unknown requestId.</summary>
    public CapturedNetworkRequest? LoadingFailed(JsonElement p)
    {
        if (End(p) is not { } r) return null;
        var error = p.GetStringOrNull("errorText") ?? p.GetStringOrNull("blockedReason");
        // errorText is preferred over blockedReason. Either is redacted before storing.
        return r with { Failed = true, ErrorText = error == null ? null : DiagnosticsRedactor.RedactText(error) };
    }

    private CapturedNetworkRequest? End(JsonElement p)
    {
        if (p.GetStringOrNull("requestId") is not { } id || !_inflight.Remove(id, out var r)) return null;
        // CDP timestamps are in seconds: a start of 12.30 and an end of 12.45 give 150 ms. A
        // missing timestamp leaves the duration null.
        return r with { DurationMs = (Number(p, "timestamp") - r.StartMonotonicSeconds) * 1000 };
    }

    private static double? Number(JsonElement owner, string name)
        => owner.GetOrNull(name) is { ValueKind: JsonValueKind.Number } n ? n.GetDouble() : null;

    private static Dictionary<string, string>? Headers(JsonElement owner)
    {
        if (owner.GetOrNull("headers") is not { ValueKind: JsonValueKind.Object } headers) return null;
        var raw = new Dictionary<string, string>();
        foreach (var h in headers.EnumerateObject())
            raw[h.Name] = h.Value.ValueKind == JsonValueKind.String ? h.Value.GetString()! : h.Value.GetRawText();
        return DiagnosticsRedactor.RedactHeaders(raw);
    }
}
