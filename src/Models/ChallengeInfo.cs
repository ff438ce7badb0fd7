/*
 * Immutable challenge record binding snake_case JSON keys, such as week_start, to properties
 * through System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace Lanvatro.Models;

/// <summary>
/// WeekStart stays a raw string, and nothing here checks that Progress stays within Target.
/// </summary>
public record ChallengeInfo(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("target")] int Target,
    [property: JsonPropertyName("progress")] int Progress,
    [property: JsonPropertyName("completed")] bool Completed,
    [property: JsonPropertyName("week_start")] string WeekStart
);
