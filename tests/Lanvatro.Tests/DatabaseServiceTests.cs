/*
 * Checks the local transcription store across a close and reopen of DatabaseService: reads return
 * rows newest first and no more than the count asked for, and pruning by age drops only rows older
 * than the window while the survivor keeps every field.
 */
using Lanvatro.Services;
using Microsoft.Data.Sqlite;

namespace Lanvatro.Tests;

public class DatabaseServiceTests
{
    [Fact]
    public void TranscriptionsComeNewestFirstAndOldOnesArePruned()
    {
        using var data = new TempAppData();
        using (var db = new DatabaseService())
        {
            db.AddTranscription("raw one", "One.", "", "en", false, 1000);
            db.AddTranscription("raw two", "Two.", "Zwei.", "de", true, 2000);
        }
        // Age the first row past the retention window.
        using (var conn = new SqliteConnection($"Data Source={Path.Combine(data.Dir, "lanvatro.db")}"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE transcriptions SET created_at = $old WHERE formatted_text = 'One.'";
            // Eight days back is one day past the seven passed to PruneOldTranscriptions below, so
            // only the "One." row should go.
            cmd.Parameters.AddWithValue("$old", DateTime.UtcNow.AddDays(-8).ToString("o"));
            cmd.ExecuteNonQuery();
        }

        using var reopened = new DatabaseService();
        // The aged row is still listed here, so opening the store and reading from it leaves old
        // rows in place until the prune is called.
        Assert.Equal(new[] { "Two.", "One." }, reopened.GetTranscriptions(10).Select(r => r.FormattedText));
        Assert.Single(reopened.GetTranscriptions(1));

        reopened.PruneOldTranscriptions(7);
        var row = Assert.Single(reopened.GetTranscriptions(10));
        // The timestamp comes back with DateTimeKind.Utc, as well as keeping the text, language,
        // flag and duration it was written with.
        Assert.Equal(("raw two", "Zwei.", "de", true, 2000L, DateTimeKind.Utc),
            (row.RawText, row.TranslatedText, row.SourceLanguage, row.WasTranslated, row.RecordingDurationMs, row.CreatedAt.Kind));
    }
}
