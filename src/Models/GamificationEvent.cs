/*
 * Event record in which only Type is required; Key, Level and Name default to null when they are
 * not given.
 */
using System.Text.Json.Serialization;

namespace Lanvatro.Models;

public record GamificationEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("key")] string? Key = null,
    [property: JsonPropertyName("level")] int? Level = null,
    [property: JsonPropertyName("name")] string? Name = null
);
