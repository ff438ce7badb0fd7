/*
 * Each public method is a single parameterized SQL statement passed to Execute or Query, which
 * build it with Command and hold _lock until it finishes, rows included, so callers only ever get
 * finished lists of records. The constructor creates the folder, opens the connection and creates
 * any missing tables, so an instance is usable as soon as it exists; Dispose closes the connection
 * for all later calls.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace Lanvatro.Services;

/// <summary>
/// Replacement maps a NULL column to null.
/// </summary>
public record DictionaryEntry(string EntryId, string Text, string? Replacement);

/// <summary>
/// LocalOnly is stored as 0 or 1 in local_only.
/// </summary>
public record SnippetEntry(string EntryId, string Name, string Content, bool LocalOnly);

/// <summary>
/// Local SQLite store (lanvatro.db) of transcriptions, dictionary entries and snippets. One
/// connection is kept open and every call takes the lock, because the engine writes from
/// background continuations while the views read on the UI thread.
/// </summary>
public class DatabaseService : IDisposable
{
    private readonly SqliteConnection _conn;
    private readonly object _lock = new();

    /// <param name="appDataDir">
    /// Directory containing lanvatro.db. Defaults to %APPDATA%\Lanvatro.
    /// </param>
    public DatabaseService(string? appDataDir = null)
    {
        // A null appDataDir falls back to the per-user roaming application data folder.
        var dir = appDataDir
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanvatro");
        // SQLite creates the database file on open but not its folder, so the folder must exist
        // first.
        Directory.CreateDirectory(dir);
        _conn = new SqliteConnection($"Data Source={Path.Combine(dir, "lanvatro.db")}");
        _conn.Open();
        // IF NOT EXISTS leaves an existing table as it is, even if its columns differ from these;
        // all three statements run in this one command.
        Execute("""
            CREATE TABLE IF NOT EXISTS transcriptions (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                raw_text TEXT NOT NULL,
                formatted_text TEXT NOT NULL,
                translated_text TEXT NOT NULL,
                source_language TEXT NOT NULL,
                was_translated INTEGER NOT NULL,
                recording_duration_ms INTEGER NOT NULL,
                created_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS dictionary (
                id TEXT PRIMARY KEY,
                text TEXT NOT NULL,
                replacement TEXT);
            CREATE TABLE IF NOT EXISTS snippets (
                id TEXT PRIMARY KEY,
                name TEXT NOT NULL,
                content TEXT NOT NULL,
                local_only INTEGER NOT NULL);
            """);
    }

    // ── Transcriptions ────────────────────────────────────────────────────────

    public void AddTranscription(string rawText, string formattedText, string translatedText,
        string sourceLanguage, bool wasTranslated, long recordingDurationMs)
    {
        // Round-trip format in UTC has a fixed width, so the text order is the time order.
        Execute("""
            INSERT INTO transcriptions (raw_text, formatted_text, translated_text, source_language,
                was_translated, recording_duration_ms, created_at)
            VALUES ($raw, $formatted, $translated, $lang, $translatedFlag, $duration, $created)
            """,
            ("$raw", rawText), ("$formatted", formattedText), ("$translated", translatedText),
            ("$lang", sourceLanguage), ("$translatedFlag", wasTranslated), ("$duration", recordingDurationMs),
            ("$created", DateTime.UtcNow.ToString("o")));
    }

    /// <summary>Newest first, at most limit rows.</summary>
    public List<TranscriptionRow> GetTranscriptions(int limit)
    {
        // id DESC breaks ties between rows with the same created_at, putting the later insert
        // first; SQLite treats a negative limit as no limit. RoundtripKind keeps the stored UTC
        // time as DateTimeKind.Utc.
        return Query("""
            SELECT id, raw_text, formatted_text, translated_text, source_language, was_translated,
                recording_duration_ms, created_at
            FROM transcriptions ORDER BY created_at DESC, id DESC LIMIT $limit
            """,
            r => new TranscriptionRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3),
                r.GetString(4), r.GetBoolean(5), r.GetInt64(6),
                DateTime.Parse(r.GetString(7), null, System.Globalization.DateTimeStyles.RoundtripKind)),
            ("$limit", limit));
    }

    /// <summary>Deletes transcriptions older than the given number of days.</summary>
    public void PruneOldTranscriptions(int days)
    {
        // The cutoff is written in the same UTC round-trip format as created_at, so the text
        // comparison is a time comparison; with days 30, rows stamped more than 30 days before now
        // are deleted, and days 0 clears everything older than now.
        Execute("DELETE FROM transcriptions WHERE created_at < $cutoff",
            ("$cutoff", DateTime.UtcNow.AddDays(-days).ToString("o")));
    }

    // ── Dictionary ────────────────────────────────────────────────────────────

    public void AddDictionaryEntry(string id, string text, string? replacement) =>
        Execute("INSERT OR REPLACE INTO dictionary (id, text, replacement) VALUES ($id, $text, $replacement)",
            ("$id", id), ("$text", text), ("$replacement", replacement));

    /// <summary>
    /// An id with no row updates nothing and raises no error; the same holds for the other updates
    /// and deletes.
    /// </summary>
    public void UpdateText(string id, string text) =>
        Execute("UPDATE dictionary SET text = $text WHERE id = $id", ("$id", id), ("$text", text));

    /// <summary>
    /// A null replacement is stored as NULL through Command's DBNull mapping.
    /// </summary>
    public void UpdateReplacement(string id, string? replacement) =>
        Execute("UPDATE dictionary SET replacement = $replacement WHERE id = $id",
            ("$id", id), ("$replacement", replacement));

    public void DeleteDictionaryEntry(string id) =>
        Execute("DELETE FROM dictionary WHERE id = $id", ("$id", id));

    /// <summary>
    /// NOCASE folds only ASCII letters, so other letters still sort by case.
    /// </summary>
    public List<DictionaryEntry> GetDictionaryEntries() =>
        Query("SELECT id, text, replacement FROM dictionary ORDER BY text COLLATE NOCASE",
            r => new DictionaryEntry(r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2)));

    // ── Snippets ──────────────────────────────────────────────────────────────

    /// <summary>
    /// An add for an id that exists replaces it, so a snippet switched back from local-only is
    /// re-added under its id.
    /// </summary>
    public void AddSnippet(string id, string name, string content, bool localOnly) =>
        Execute("INSERT OR REPLACE INTO snippets (id, name, content, local_only) VALUES ($id, $name, $content, $localOnly)",
            ("$id", id), ("$name", name), ("$content", content), ("$localOnly", localOnly));

    public void UpdateSnippet(string id, string name, string content, bool localOnly) =>
        Execute("UPDATE snippets SET name = $name, content = $content, local_only = $localOnly WHERE id = $id",
            ("$id", id), ("$name", name), ("$content", content), ("$localOnly", localOnly));

    /// <summary>Changes name and content and leaves the local-only flag as it is.</summary>
    public void UpdateSnippetContent(string id, string name, string content) =>
        Execute("UPDATE snippets SET name = $name, content = $content WHERE id = $id",
            ("$id", id), ("$name", name), ("$content", content));

    /// <summary>
    /// Removes the row whatever its local_only flag, unlike DeleteSnippetIfSynced.
    /// </summary>
    public void DeleteSnippet(string id) =>
        Execute("DELETE FROM snippets WHERE id = $id", ("$id", id));

    /// <summary>Deletes only a snippet that is not local-only.</summary>
    public void DeleteSnippetIfSynced(string id) =>
        Execute("DELETE FROM snippets WHERE id = $id AND local_only = 0", ("$id", id));

    public List<SnippetEntry> GetSnippets() =>
        Query("SELECT id, name, content, local_only FROM snippets ORDER BY name COLLATE NOCASE",
            r => new SnippetEntry(r.GetString(0), r.GetString(1), r.GetString(2), r.GetBoolean(3)));

    // ── Helpers ───────────────────────────────────────────────────────────────

    private SqliteCommand Command(string sql, (string Name, object? Value)[] parameters)
    {
        // Every command runs on the one shared connection, so callers create it inside _lock.
        var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        // Names include the $ prefix used in the SQL, and a null value becomes DBNull so it binds
        // as SQL NULL.
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private void Execute(string sql, params (string, object?)[] parameters)
    {
        // The command is created, run and disposed inside the lock, so no other Execute or Query
        // call uses the connection meanwhile.
        lock (_lock)
        {
            using var cmd = Command(sql, parameters);
            cmd.ExecuteNonQuery();
        }
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] parameters)
    {
        lock (_lock)
        {
            using var cmd = Command(sql, parameters);
            // The reader stays open while map runs for each row, so map should only read the
            // current row, and the lock is held until every row is copied into the list.
            using var reader = cmd.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read()) rows.Add(map(reader));
            return rows;
        }
    }

    /// <summary>
    /// Closes the connection opened in the constructor.
    /// </summary>
    public void Dispose() => _conn.Dispose();
}
