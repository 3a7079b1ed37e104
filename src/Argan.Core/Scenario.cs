/*
 * Immutable scenario record holding its id, project id, name and optional description.
 */
using System.Text.Json.Serialization;

namespace Argan.Core;

public sealed record Scenario(
    string Id,
    string ProjectId,
    string Name,
    string? Description = null);
