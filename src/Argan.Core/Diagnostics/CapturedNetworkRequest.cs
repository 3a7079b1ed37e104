using System.Collections.Generic;

namespace Argan.Core.Diagnostics;

/// <summary>One completed (or failed) HTTP request. Bodies are not captured.</summary>
public sealed record CapturedNetworkRequest(
    string RequestId,
    string Method,
    string Url,
    string? ResourceType,
    int? Status,
    string? MimeType,
    double? DurationMs,
    bool Failed,
    string? ErrorText,
    double? StartMonotonicSeconds,
    Dictionary<string, string>? RequestHeaders = null,
    Dictionary<string, string>? ResponseHeaders = null,
    int? ResponseSize = null);
