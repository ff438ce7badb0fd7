/*
 * Records that System.Text.Json fills from the server's statistics response, with each positional
 * property bound to its snake_case JSON key by JsonPropertyName. StatsResponse holds the period
 * totals and chart points, plus an optional gamification block that is left null when the server
 * omits it. That block nests rank, streak, achievements, challenge, personal records, an optional
 * milestone and new events.
 */
using System.Text.Json.Serialization;

namespace Lanvatro.Models;

// ── Server response models ──────────────────────────────────────────────────

public record StatsResponse(
    [property: JsonPropertyName("period")] string Period,
    [property: JsonPropertyName("total_words")] int TotalWords,
    [property: JsonPropertyName("avg_wpm")] int AvgWpm,
    [property: JsonPropertyName("best_wpm")] int BestWpm,
    [property: JsonPropertyName("sessions")] int TotalSessions,
    [property: JsonPropertyName("streak")] int Streak,
    [property: JsonPropertyName("chart")] ChartPoint[] Chart,
    [property: JsonPropertyName("gamification")] GamificationState? Gamification = null);

/// <summary>
/// One chart point: a day (Date) or, for the "day" period, an hour (Hour), with its words per
/// minute.
/// </summary>
public record ChartPoint(
    [property: JsonPropertyName("date")] string? Date,
    [property: JsonPropertyName("hour")] string? Hour,
    [property: JsonPropertyName("wpm")] int Wpm);

/// <summary>
/// Nested gamification data; AchievementsTotal is a count sent by the server next to the
/// Achievements array, not derived from it, and Milestone is the only nullable member.
/// </summary>
public record GamificationState(
    [property: JsonPropertyName("rank")] RankInfo Rank,
    [property: JsonPropertyName("streak")] StreakInfo Streak,
    [property: JsonPropertyName("achievements")] AchievementInfo[] Achievements,
    [property: JsonPropertyName("achievements_total")] int AchievementsTotal,
    [property: JsonPropertyName("challenge")] ChallengeInfo Challenge,
    [property: JsonPropertyName("records")] PersonalRecords Records,
    [property: JsonPropertyName("milestone")] MilestoneInfo? Milestone,
    [property: JsonPropertyName("new_events")] GamificationEvent[] NewEvents);

/// <summary>
/// TotalWords is a long here, while StatsResponse.TotalWords is an int.
/// </summary>
public record RankInfo(
    [property: JsonPropertyName("level")] int Level,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("total_words")] long TotalWords,
    [property: JsonPropertyName("next_threshold")] long NextThreshold,
    [property: JsonPropertyName("progress")] double Progress);

/// <summary>
/// Current and Best streak lengths, with the remaining freezes and whether one was used today.
/// </summary>
public record StreakInfo(
    [property: JsonPropertyName("current")] int Current,
    [property: JsonPropertyName("best")] int Best,
    [property: JsonPropertyName("freezes_remaining")] int FreezesRemaining,
    [property: JsonPropertyName("freeze_used_today")] bool FreezeUsedToday);

/// <summary>
/// UnlockedAt stays the raw JSON string and is not parsed into a date.
/// </summary>
public record AchievementInfo(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("unlocked_at")] string UnlockedAt);
