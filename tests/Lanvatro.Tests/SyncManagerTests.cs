/*
 * Checks that the sync manager pulls dictionary and snippet events, applies add, edit and delete
 * operations to the local database, saves last_event_id as a cursor in settings, and signs the
 * user out on a 401. Wire builds the services over the default app-data folder. TempAppData points
 * that folder at a temp directory, so each test creates TempAppData before calling Wire.
 */
using System.Net;
using Lanvatro.Services;

namespace Lanvatro.Tests;

public class SyncManagerTests
{
    private static (SyncManager Sync, AuthManager Auth, DatabaseService Db, SettingsService Settings) Wire(ApiClient api)
    {
        // Wired as App's container wires them.
        var settings = new SettingsService();
        var db = new DatabaseService();
        var auth = new AuthManager(api);
        return (new SyncManager(api, db, settings, auth), auth, db, settings);
    }

    [Fact]
    public async Task DictionaryEventsAreAppliedAndTheCursorOnlyMovesForward()
    {
        using var data = new TempAppData();
        // Each sync call takes the next reply from this queue, in request order.
        var replies = new Queue<string>(new[]
        {
            """{"events":[{"op":"add","id":"a","text":"Lanvatro","replacement":null},{"op":"add","id":"b","text":"teh","replacement":"the"},{"op":"edit","id":"a","text":"Lanvatro app","replacement":"LA"},{"op":"add","id":"c","text":null}],"last_event_id":7}""",
            """{"events":[{"op":"delete","id":"b"}],"last_event_id":3}""",
        });
        using var server = new LocalServer((ctx, _) => LocalServer.Reply(ctx, 200, replies.Dequeue()));
        using var api = new ApiClient(server.BaseUrl);
        var (sync, _, db, settings) = Wire(api);
        var completed = 0;
        sync.SyncCompleted += () => completed++;

        await sync.SyncDictionaryAsync();
        // The edit replaces both the text and the replacement of "a". The add of "c" with null
        // text leaves no entry.
        Assert.Equal(new[] { new DictionaryEntry("a", "Lanvatro app", "LA"), new DictionaryEntry("b", "teh", "the") },
            db.GetDictionaryEntries());
        // A fresh SettingsService reads 7 from disk, which shows the cursor was saved and not only
        // changed in memory.
        Assert.Equal(7, new SettingsService().Settings.DictionarySyncCursor);

        // The second reply carries a lower last_event_id, 3. Its delete of "b" is still applied,
        // but the cursor stays at 7.
        await sync.SyncDictionaryAsync();
        Assert.Equal("a", Assert.Single(db.GetDictionaryEntries()).EntryId);
        Assert.Equal(7, settings.Settings.DictionarySyncCursor);
        // The second pull asks only for events after the stored cursor.
        Assert.Equal("/v1/dictionary/events?after=7", server.Requests[1].Path);
        // SyncCompleted fired once for each of the two pulls.
        Assert.Equal(2, completed);
        db.Dispose();
    }

    [Fact]
    public async Task SnippetEventsKeepLocalOnlySnippetsOnRemoteDelete()
    {
        using var data = new TempAppData();
        using var server = new LocalServer((ctx, _) => LocalServer.Reply(ctx, 200,
            """{"events":[{"op":"add","id":"s1","name":"Sig","content":"Regards"},{"op":"edit","id":"s1","name":"Sig","content":"Best regards"},{"op":"delete","id":"local"},{"op":"delete","id":"synced"}],"last_event_id":4}"""));
        using var api = new ApiClient(server.BaseUrl);
        var (sync, _, db, settings) = Wire(api);
        // The delete events name both snippets. The local-only one must survive, while the synced
        // one is removed.
        db.AddSnippet("local", "Address", "1 Main St", localOnly: true);
        db.AddSnippet("synced", "Old", "gone", localOnly: false);

        await sync.SyncSnippetsAsync();

        Assert.Equal(new[] { new SnippetEntry("local", "Address", "1 Main St", true), new SnippetEntry("s1", "Sig", "Best regards", false) },
            db.GetSnippets());
        Assert.Equal(4, settings.Settings.SnippetSyncCursor);
        db.Dispose();
    }

    [Fact]
    public async Task UnauthorizedPullSignsOutAndOtherFailuresAreSilent()
    {
        using var data = new TempAppData();
        var status = HttpStatusCode.Unauthorized;
        // The lambda captures status, so changing it later changes the replies that follow.
        using var server = new LocalServer((ctx, _) => LocalServer.Reply(ctx, (int)status));
        using var api = new ApiClient(server.BaseUrl) { SessionToken = "expired" };
        var (sync, auth, db, settings) = Wire(api);
        var lost = 0;
        auth.OnAuthLost += () => lost++;

        // A 401 on the pull raises OnAuthLost once and clears the session token.
        await sync.SyncSnippetsAsync();
        Assert.Equal(1, lost);
        Assert.Null(api.SessionToken);

        status = HttpStatusCode.InternalServerError;
        // A 500 neither signs out again nor moves the dictionary cursor off 0.
        await sync.SyncDictionaryAsync();
        Assert.Equal(1, lost);
        Assert.Equal(0, settings.Settings.DictionarySyncCursor);
        db.Dispose();
    }
}
