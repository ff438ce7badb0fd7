/*
 * Binds a JSON reply with "applied" and "last_event_id" fields to an immutable record.
 */
using System.Text.Json.Serialization;

namespace Lanvatro.Models;

public record EventAppliedResponse(
    [property: JsonPropertyName("applied")] int Applied,
    [property: JsonPropertyName("last_event_id")] long LastEventId);
