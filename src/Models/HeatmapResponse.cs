/*
 * Holds two JSON-bound records: a heatmap response that wraps an array of days, and a per-provider
 * cost summary.
 */
using System.Text.Json.Serialization;

namespace Lanvatro.Models;

public record HeatmapResponse(
    [property: JsonPropertyName("days")] HeatmapDay[] Days
);

/// <summary>
/// Audio minutes and cost are doubles, so fractional values are kept, while Transcriptions is a
/// whole count.
/// </summary>
public record ProviderCost(
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("audio_minutes")] double AudioMinutes,
    [property: JsonPropertyName("transcriptions")] int Transcriptions,
    [property: JsonPropertyName("cost_usd")] double CostUsd
);
