namespace Argan.Core;

/// <summary>
/// IDs are lowercase GUID strings with no braces.
/// </summary>
public static class Ids
{
    /// <summary>Lowercase GUID, 8-4-4-4-12, no braces.</summary>
    public static string NewId() => Guid.NewGuid().ToString("D").ToLowerInvariant();
}
