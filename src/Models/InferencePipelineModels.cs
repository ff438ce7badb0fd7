using System.Text.Json.Serialization;

namespace Lanvatro.Models;

/// <summary>
/// Keys bind through constructor parameters; a missing JSON key yields null.
/// </summary>
public record TranscribeResponse(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("provider")] string Provider);

public record FormatResponse(
    [property: JsonPropertyName("text")] string Text);

/// <summary>
/// Words dictated against the plan's word limit; a limit of 0 or less means no limit.
/// </summary>
public record WordUsageResponse(
    [property: JsonPropertyName("used")] int Used,
    [property: JsonPropertyName("limit")] int Limit);
