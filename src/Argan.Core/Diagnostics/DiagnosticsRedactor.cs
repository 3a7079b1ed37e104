using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Argan.Core.Diagnostics;

/// <summary>
/// Best-effort pre-egress scrubber for captured browser logs/network. NOT configurable and
/// NOT a security guarantee — query-string params can carry tokens that pattern matching misses, so
/// only the query VALUES are masked (names + structure kept).
/// </summary>
public static partial class DiagnosticsRedactor
{
    /// <summary>Cap on captured text length.</summary>
    public const int MaxTextLength = 4096;

    /// <summary>Replacement used for redacted values.</summary>
    public const string Placeholder = "•••";

    // Bearer / JWT / API-key / key=value heuristics.
    [GeneratedRegex(@"(?i)bearer\s+[A-Za-z0-9._\-]+")]
    private static partial Regex BearerPattern();

    /// <summary>
    /// JWT segments are base64url JSON, so a token opens with "eyJ"; at least ten more characters
    /// are required so short words aren't hit.
    /// </summary>
    [GeneratedRegex(@"eyJ[A-Za-z0-9._\-]{10,}")]
    private static partial Regex JwtPattern();

    [GeneratedRegex(@"sk-[A-Za-z0-9]{16,}")]
    private static partial Regex SkKeyPattern();

    [GeneratedRegex(@"(?i)(?:api[_-]?key|token|secret|password|authorization)\s*[=:]\s*[^\s&""']+")]
    private static partial Regex KeyValueSecretPattern();

    /// <summary>
    /// Redact sensitive query-string values from a URL, preserving the path and param
    /// names. Non-absolute URLs get a best-effort fallback that strips everything from
    /// the first <c>?</c> or <c>#</c>.
    /// </summary>
    public static string RedactUrl(string raw)
    {
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
        {
            // A relative or unparsable URL drops its whole query and fragment, e.g. "/a?x=1#f"
            // becomes "/a"; without either it is returned unchanged.
            int q = raw.IndexOfAny(new[] { '?', '#' });
            return q < 0 ? raw : raw[..q];
        }

        var builder = new UriBuilder(uri) { Fragment = string.Empty };
        if (!string.IsNullOrEmpty(uri.Query))
        {
            // Empty pairs from "&&" or a trailing "&" are dropped rather than kept.
            var redacted = uri.Query.TrimStart('?')
                .Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(pair =>
                {
                    int eq = pair.IndexOf('=');
                    // A bare flag with no '=' is kept as is; "a=1&b" becomes "a=<escaped
                    // placeholder>&b".
                    return eq < 0 ? pair : pair[..eq] + "=" + Uri.EscapeDataString(Placeholder);
                });
            builder.Query = string.Join('&', redacted);
        }

        // UriBuilder force-adds the implicit port; when the original URI used the scheme's
        // default port, keep the URL exactly as the recorded page opened it.
        if (uri.IsDefaultPort) builder.Port = -1;

        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Scrub bearer / JWT / API-key / key=value tokens and cap the length. Applied to console
    /// args, exception detail/reason and resource detail before egress.
    /// </summary>
    public static string RedactText(string raw)
    {
        string redacted = RedactTokens(raw);
        // Redaction runs before the cut so a token split at the boundary is still matched; the
        // result can exceed MaxTextLength by the suffix length.
        if (redacted.Length > MaxTextLength)
        {
            redacted = redacted[..MaxTextLength] + "…[truncated]";
        }
        return redacted;
    }

    /// <summary>
    /// Headers redact by name (denylist), not value shape: a credential header keeps its
    /// name and has its value replaced, so an opaque token is covered too. Other headers get the
    /// token scrub + cap.
    /// </summary>
    public static Dictionary<string, string> RedactHeaders(IReadOnlyDictionary<string, string> raw)
    {
        var sanitized = new Dictionary<string, string>(raw.Count);
        foreach (var (name, value) in raw)
        {
            sanitized[name] = HeaderDenylist.Contains(name) ? Placeholder : RedactText(value);
        }
        return sanitized;
    }

    /// <summary>
    /// Header names match case-insensitively here, though the output dictionary keeps the default
    /// comparer.
    /// </summary>
    private static readonly HashSet<string> HeaderDenylist = new(StringComparer.OrdinalIgnoreCase)
    {
        "authorization",
        "cookie",
        "set-cookie",
        "proxy-authorization",
        "x-api-key",
        "x-auth-token",
        "x-csrf-token",
        "api-key",
        "x-amz-security-token",
    };

    private static string RedactTokens(string text)
    {
        // Bearer must run before the key=value pass: "authorization: Bearer abc" would otherwise
        // match only up to "Bearer" and leave the token behind.
        text = BearerPattern().Replace(text, Placeholder);
        text = JwtPattern().Replace(text, Placeholder);
        text = SkKeyPattern().Replace(text, Placeholder);
        text = KeyValueSecretPattern().Replace(text, Placeholder);
        return text;
    }
}
