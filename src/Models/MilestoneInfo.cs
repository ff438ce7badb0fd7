/*
 * Record for the current and next book milestones; word counts are long, and this code does not
 * fix the scale of the double Progress.
 */
using System.Text.Json.Serialization;

namespace Lanvatro.Models;

public record MilestoneInfo(
    [property: JsonPropertyName("current_book")] string CurrentBook,
    [property: JsonPropertyName("current_book_words")] long CurrentBookWords,
    [property: JsonPropertyName("next_book")] string NextBook,
    [property: JsonPropertyName("next_book_words")] long NextBookWords,
    [property: JsonPropertyName("progress")] double Progress
);
