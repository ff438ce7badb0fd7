/*
 * Checks that stats added to the sync manager are uploaded as one POST batch with a bearer token
 * and then removed from pending-stats.json. It also checks that a failed upload either requeues or
 * drops the batch, depending on the status code. Both tests read the pending queue straight from
 * the app-data folder that TempAppData redirects, so they depend on the manager writing that file.
 */
using System.Globalization;
using System.Text.Json;
using Lanvatro.Services;

namespace Lanvatro.Tests;

public class StatsSyncManagerTests
{
    /// <summary>
    /// Reads the queue on disk and keeps only the word counts, so the assertions compare queue
    /// order.
    /// </summary>
    private static int[] PendingWordCounts(TempAppData data) =>
        JsonSerializer.Deserialize<PendingStat[]>(File.ReadAllText(Path.Combine(data.Dir, "pending-stats.json")))!
            .Select(s => s.WordCount).ToArray();

    [Fact]
    public async Task AddedStatsAreFlushedToTheServer()
    {
        using var data = new TempAppData();
        using var server = new LocalServer((ctx, _) => LocalServer.Reply(ctx, 200));
        using var api = new ApiClient(server.BaseUrl) { SessionToken = "tok" };
        using var stats = new StatsSyncManager(api);

        // The timestamp is a Gregorian UTC time whatever the user's culture and calendar.
        var culture = CultureInfo.CurrentCulture;
        // Thai culture uses the Buddhist calendar by default, so a culture-dependent timestamp
        // would be years off; the recorded_at check below would catch it.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try { stats.AddStat(12, 3000); }
        finally { CultureInfo.CurrentCulture = culture; }
        stats.AddStat(5, 0); // no duration: not counted
        await stats.FlushAsync();

        var (method, path, body, auth) = Assert.Single(server.Requests);
        Assert.Equal(("POST", "/v1/stats/sessions", "Bearer tok"), (method, path, auth));
        var session = JsonDocument.Parse(body).RootElement.GetProperty("sessions").EnumerateArray().Single();
        Assert.Equal(12, session.GetProperty("word_count").GetInt32());
        Assert.Equal(3000, session.GetProperty("duration_ms").GetInt64());
        var recordedAt = DateTime.Parse(session.GetProperty("recorded_at").GetString()!, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal);
        // The timestamp is parsed invariantly and adjusted to UTC, and it must fall within a
        // minute of now.
        Assert.True(Math.Abs((DateTime.UtcNow - recordedAt).TotalMinutes) < 1);
        Assert.Empty(PendingWordCounts(data));
    }

    [Fact]
    public async Task ServerErrorRequeuesAtTheFrontAndClientErrorDrops()
    {
        using var data = new TempAppData();
        var status = 503;
        StatsSyncManager? stats = null;
        using var server = new LocalServer((ctx, _) =>
        {
            // A stat recorded while the upload is under way must stay behind the failed batch.
            stats!.AddStat(2, 1000);
            return LocalServer.Reply(ctx, status);
        });
        using var api = new ApiClient(server.BaseUrl);
        stats = new StatsSyncManager(api);

        stats.AddStat(1, 1000);
        await stats.FlushAsync();
        Assert.Equal(new[] { 1, 2 }, PendingWordCounts(data));

        // The pending queue survives a restart.
        stats.Dispose();
        // The new manager reloads [1, 2] from disk. The 400 drops that uploaded batch, and the
        // single 2 left afterwards is the stat the handler adds during this second upload.
        stats = new StatsSyncManager(api);
        status = 400;
        await stats.FlushAsync();
        Assert.Equal(new[] { 2 }, PendingWordCounts(data));
        stats.Dispose();
    }
}
