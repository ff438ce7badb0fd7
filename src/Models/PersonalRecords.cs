/*
 * Best-ever stats bound to snake_case JSON keys; the longest session is in milliseconds, and the
 * weekday arrives as a plain int.
 */
using System.Text.Json.Serialization;

namespace Lanvatro.Models;

public record PersonalRecords(
    [property: JsonPropertyName("best_wpm_ever")] int BestWpmEver,
    [property: JsonPropertyName("longest_session_ms")] int LongestSessionMs,
    [property: JsonPropertyName("most_words_day")] int MostWordsDay,
    [property: JsonPropertyName("most_productive_weekday")] int MostProductiveWeekday
);
