/*
 * Immutable records hold captured network request data, a user and an auth token; a request's
 * headers and response size may be omitted, in which case they stay null.
 */
using System.Collections.Generic;

namespace Argan.Core;

/// <summary>
/// One captured network request.
/// </summary>
public sealed record NetworkRequest(
    string Id,
    string SessionId,
    double Timestamp,
    string Method,
    string Url,
    string ResourceType,
    int? Status,
    string MimeType,
    double? DurationMs,
    bool Failed,
    string ErrorText,
    Dictionary<string, string>? RequestHeaders = null,
    Dictionary<string, string>? ResponseHeaders = null,
    int? ResponseSize = null);

/// <summary>
/// Name may be left out when creating a user, which leaves it null.
/// </summary>
public sealed record User(string Id, string Email, string? Name = null);
public sealed record AuthToken(string Value, bool IsDev);
