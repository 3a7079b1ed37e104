/*
 * Immutable project record with required id and name, optional description and system name.
 */
using System.Text.Json.Serialization;

namespace Argan.Core;

public sealed record Project(
    string Id,
    string Name,
    string? Description = null,
    string? SystemName = null);
