using System.Text.Json.Serialization;

namespace Lanvatro.Models;

/// <summary>
/// Wire names are fixed by JsonPropertyName, so renaming a property keeps the snake_case JSON
/// intact. If a field is missing from the reply, its array arrives as null.
/// </summary>
public record UsageResponse(
    [property: JsonPropertyName("period")] string Period,
    [property: JsonPropertyName("total_transcriptions")] int TotalTranscriptions,
    [property: JsonPropertyName("total_audio_minutes")] double TotalAudioMinutes,
    [property: JsonPropertyName("total_format_tokens")] long TotalFormatTokens,
    [property: JsonPropertyName("total_cost_usd")] double TotalCostUsd,
    [property: JsonPropertyName("provider_costs")] ProviderCost[] ProviderCosts,
    [property: JsonPropertyName("daily_costs")] DailyCost[] DailyCosts);

/// <summary>
/// Hour is nullable so one shape can carry both day rows and hour rows. Date stays an unparsed
/// string.
/// </summary>
public record DailyCost(
    [property: JsonPropertyName("date")] string Date,
    [property: JsonPropertyName("hour")] int? Hour,
    [property: JsonPropertyName("total_cost_usd")] double TotalCostUsd,
    [property: JsonPropertyName("audio_minutes")] double AudioMinutes,
    [property: JsonPropertyName("transcriptions")] int Transcriptions,
    [property: JsonPropertyName("providers")] ProviderDailyCost[] Providers);

/// <summary>
/// One provider's share of a single day or hour entry.
/// </summary>
public record ProviderDailyCost(
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("cost_usd")] double CostUsd,
    [property: JsonPropertyName("audio_minutes")] double AudioMinutes,
    [property: JsonPropertyName("transcriptions")] int Transcriptions);

/// <summary>
/// One uploaded dictation session; Id is generated per upload attempt.
/// </summary>
public record SessionStat(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("word_count")] int WordCount,
    [property: JsonPropertyName("duration_ms")] long DurationMs,
    [property: JsonPropertyName("recorded_at")] string RecordedAt);

/// <summary>
/// A snippet change, pushed and pulled; Op is "add", "edit", "update" or "delete".
/// </summary>
public record SnippetEvent(
    [property: JsonPropertyName("op")] string Op,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("content")] string? Content);

/// <summary>
/// A dictionary change, pushed and pulled; Op is "add", "edit" or "delete".
/// </summary>
public record DictionaryEvent(
    [property: JsonPropertyName("op")] string Op,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("text")] string? Text,
    [property: JsonPropertyName("replacement")] string? Replacement);

/// <summary>
/// The events after the requested cursor, and the id of the last one.
/// </summary>
public record SyncEventsResponse<T>(
    [property: JsonPropertyName("events")] T[] Events,
    [property: JsonPropertyName("last_event_id")] long LastEventId);
