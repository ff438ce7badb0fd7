namespace Lanvatro.Services;

/// <summary>
/// Statistics of a single completed transcription: word count, duration in
/// milliseconds and the time it was recorded.
/// </summary>
public record PendingStat(int WordCount, long DurationMs, string RecordedAt);
