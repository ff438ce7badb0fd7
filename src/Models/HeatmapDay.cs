/*
 * One day's word and session counts, with Date kept as an unparsed string.
 */
using System.Text.Json.Serialization;

namespace Lanvatro.Models;

public record HeatmapDay(
    [property: JsonPropertyName("date")] string Date,
    [property: JsonPropertyName("words")] int Words,
    [property: JsonPropertyName("sessions")] int Sessions
);
