/*
 * Holds a fixed catalogue of achievements, each pairing a key with a display name, a short
 * description and icon text.
 */
namespace Lanvatro.Models;

public static class AchievementDefinitions
{
    /// <summary>
    /// Key is a snake_case identifier; Description is plain text, so thresholds such as 120 WPM
    /// exist here only as wording, not as values.
    /// </summary>
    public record Definition(string Key, string Name, string Description, string Icon);

    public static readonly Definition[] All =
    [
        new("first_words", "First Words", "First transcription", "💬"),
        new("thousand_club", "Thousand Club", "1,000 words", "⭐"),
        new("novelist", "Novelist", "50,000 words", "📖"),
        new("encyclopedia", "Encyclopedia", "500,000 words", "📚"),
        new("speed_talker", "Speed Talker", "WPM > 120", "🐇"),
        new("auctioneer", "Auctioneer", "WPM > 150", "⚡"),
        new("rapper", "Rapper", "WPM > 180", "🔥"),
        new("cross_platform", "Cross-Platform", "2+ platforms", "💻"),
        new("night_owl", "Night Owl", "Dictation after 23:00", "🌙"),
        new("early_bird", "Early Bird", "Dictation before 6:00", "🌅"),
        new("marathon", "Marathon", "Session > 30 min", "⏱\uFE0F"),
        new("streak_7", "Weekly Warrior", "7 day streak", "🔥"),
        new("streak_30", "Monthly Master", "30 day streak", "🔥"),
        new("streak_100", "Voice Centurion", "100 day streak", "👑"),
    ];
}
