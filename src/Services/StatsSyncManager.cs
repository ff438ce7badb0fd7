using System.IO;
using System.Text.Json;
using Lanvatro.Models;

namespace Lanvatro.Services;

/// <summary>
/// Batches per-transcription stats locally, flushes to server every 15 min.
/// Offline-tolerant: pending records persisted to %APPDATA%\Lanvatro\pending-stats.json.
/// </summary>
public class StatsSyncManager : IDisposable
{
    private const int FlushIntervalMinutes = 15;
    private readonly ApiClient _api;
    private readonly string _pendingFilePath;
    private readonly System.Threading.Timer _flushTimer;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private List<PendingStat> _queue = new();

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    public StatsSyncManager(ApiClient api)
    {
        _api = api;
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanvatro");
        Directory.CreateDirectory(appData);
        _pendingFilePath = Path.Combine(appData, "pending-stats.json");

        LoadQueue();

        // The flush is fire-and-forget on a timer thread. The first periodic flush runs 15 minutes
        // after construction.
        _flushTimer = new System.Threading.Timer(
            _ => _ = FlushAsync(),
            null,
            TimeSpan.FromMinutes(FlushIntervalMinutes),
            TimeSpan.FromMinutes(FlushIntervalMinutes));
    }

    /// <summary>Add a stat — called at end of each transcription. Filters invalid durations.</summary>
    public void AddStat(int wordCount, long durationMs)
    {
        // These checks mirror IsValid, except that RecordedAt is always set here.
        if (durationMs <= 0 || wordCount < 0) return;
        _lock.Wait();
        try
        {
            _queue.Add(new PendingStat(wordCount, durationMs, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)));
            // The queue is persisted on every add, so stats recorded before a crash survive until
            // the next flush.
            SaveQueue();
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Validation gate. Drop records missing critical fields so they never reach
    /// the server.
    /// </summary>
    internal static bool IsValid(PendingStat s) =>
        s.DurationMs > 0
        && s.WordCount >= 0
        && !string.IsNullOrEmpty(s.RecordedAt);

    /// <summary>
    /// Non-retriable HTTP statuses: 4xx (except 408 Request Timeout, 429 Too Many)
    /// indicate a permanent client-side error — retrying the same batch would just
    /// pile up. Drop the batch instead.
    /// </summary>
    internal static bool IsNonRetriable(System.Net.HttpStatusCode? status) =>
        status is { } code
        && (int)code is >= 400 and < 500
        && code != System.Net.HttpStatusCode.RequestTimeout
        && code != System.Net.HttpStatusCode.TooManyRequests;

    /// <summary>Force flush (also called periodically).</summary>
    public async Task FlushAsync()
    {
        await _lock.WaitAsync();
        List<PendingStat> batch;
        try
        {
            if (_queue.Count == 0) return;
            var validated = _queue.Where(IsValid).ToList();
            var droppedInvalid = _queue.Count - validated.Count;
            if (droppedInvalid > 0)
            {
                // Drop already-corrupted records instead of forwarding them to the server.
                System.Diagnostics.Debug.WriteLine(
                    $"[StatsSyncManager] Dropped {droppedInvalid} invalid pending records before flush.");
            }
            batch = validated;
            // The queue is cleared before the network call, and the lock is not held during it.
            // Stats added meanwhile go into the fresh queue.
            _queue.Clear();
            SaveQueue();
        }
        finally { _lock.Release(); }

        if (batch.Count == 0) return;

        try
        {
            // A new id is generated for each record on every attempt, so a retried batch is sent
            // with different ids.
            var sessions = batch.Select(s => new SessionStat(Guid.NewGuid().ToString(), s.WordCount, s.DurationMs, s.RecordedAt)).ToArray();
            await _api.PostSessionStatsAsync(sessions);
        }
        catch (HttpRequestException ex) when (IsNonRetriable(ex.StatusCode))
        {
            // Permanent client error — retrying with the same body forever pollutes
            // the queue. Drop this batch; future enqueues still flush normally.
            System.Diagnostics.Debug.WriteLine(
                $"[StatsSyncManager] Dropping batch of {batch.Count} after non-retriable HTTP {ex.StatusCode}: {ex.Message}");
        }
        catch (Exception ex)
        {
            // Retriable (transient network / 5xx): prepend back, save for next flush
            System.Diagnostics.Debug.WriteLine($"[StatsSyncManager] Flush failed, re-queuing {batch.Count}: {ex.Message}");
            // A failed batch is put back at the front so it stays ahead of records added during
            // the attempt, keeping chronological order.
            await _lock.WaitAsync();
            try { _queue.InsertRange(0, batch); SaveQueue(); }
            finally { _lock.Release(); }
        }
    }

    /// <summary>Fetch aggregated stats for UI display. Never throws.</summary>
    public async Task<StatsResponse?> SyncAndFetchAsync(string period = "week")
    {
        // Flushing first lets the fetched aggregates include locally pending records when the
        // upload succeeds.
        await FlushAsync();
        try { return await _api.FetchStatsAsync(period); }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[StatsSyncManager] Display fetch failed: {ex.Message}");
            return null;
        }
    }

    private void LoadQueue()
    {
        try
        {
            if (File.Exists(_pendingFilePath))
            {
                var json = File.ReadAllText(_pendingFilePath);
                _queue = JsonSerializer.Deserialize<List<PendingStat>>(json, JsonOptions) ?? new();
                // Sanitize corrupt records restored from disk.
                var before = _queue.Count;
                _queue = _queue.Where(IsValid).ToList();
                // The file is rewritten only when invalid records were actually removed.
                if (_queue.Count != before) SaveQueue();
            }
        }
        catch
        {
            // An unreadable file yields an empty queue, and the next save overwrites it.
            _queue = new List<PendingStat>();
        }
    }

    private void SaveQueue()
    {
        try
        {
            var json = JsonSerializer.Serialize(_queue, JsonOptions);
            File.WriteAllText(_pendingFilePath, json);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[StatsSyncManager] Save queue failed: {ex.Message}");
        }
    }

    public void Dispose()
    {
        _flushTimer.Dispose();
        _lock.Dispose();
    }
}
