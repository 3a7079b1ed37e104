namespace Argan.Core;

/// Client session handle.
public sealed record SessionHandle(Session Session);
