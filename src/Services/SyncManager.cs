/*
 * Pulls dictionary and snippet change events from the server and replays them into the local
 * database, each kind with its own saved cursor. Both methods follow the same order: read the
 * cursor, fetch the events after it, apply each event, save a higher cursor, then raise
 * SyncCompleted. A 401 response is passed to the auth manager, and other request failures or
 * cancellations end the sync quietly. In those failure paths the cursor is not saved and the event
 * is not raised.
 */
using System.Net;
using System.Net.Http;
using Lanvatro.Models;

namespace Lanvatro.Services;

public class SyncManager
{
    private readonly ApiClient _api;
    private readonly DatabaseService _db;
    private readonly SettingsService _settings;
    private readonly AuthManager _auth;

    /// <summary>
    /// Raised after a successful pass of either sync method, even one that applied no events; not
    /// raised when the pull or a write fails.
    /// </summary>
    public event Action? SyncCompleted;

    public SyncManager(ApiClient api, DatabaseService db, SettingsService settings, AuthManager auth)
    {
        _api = api;
        _db = db;
        _settings = settings;
        _auth = auth;
    }

    public async Task SyncDictionaryAsync()
    {
        try
        {
            long cursor = _settings.Settings.DictionarySyncCursor;
            var response = await _api.PullDictionaryEventsAsync(cursor);
            // Events are applied in the order returned. An unknown operation is skipped, and so is
            // an add or edit with no text, but the cursor still moves past them.
            foreach (var evt in response.Events)
            {
                switch (evt.Op)
                {
                    case "add":
                        if (evt.Text is null) break;
                        _db.AddDictionaryEntry(evt.Id, evt.Text, evt.Replacement);
                        break;
                    case "edit":
                        if (evt.Text is null) break;
                        _db.UpdateText(evt.Id, evt.Text);
                        _db.UpdateReplacement(evt.Id, evt.Replacement);
                        break;
                    case "delete":
                        _db.DeleteDictionaryEntry(evt.Id);
                        break;
                }
            }
            // Saving comes after all writes, so if a write throws, the cursor stays put and the
            // next sync pulls the same events again. The cursor only moves forward: with a cursor
            // of 40, a LastEventId of 57 is saved, while 40 or 0 leaves it unchanged.
            if (response.LastEventId > cursor)
            {
                _settings.Settings.DictionarySyncCursor = response.LastEventId;
                _settings.Save();
            }
            SyncCompleted?.Invoke();
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            _auth.HandleUnauthorized();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Silent on network failure; any other error, such as a failed database write, is
            // left to the caller.
        }
    }

    public async Task SyncSnippetsAsync()
    {
        try
        {
            long cursor = _settings.Settings.SnippetSyncCursor;
            var response = await _api.PullSnippetEventsAsync(cursor);
            foreach (var evt in response.Events)
            {
                switch (evt.Op)
                {
                    case "add":
                        if (evt.Name is null || evt.Content is null) break;
                        // Snippets from the server are stored as synced, not local-only.
                        _db.AddSnippet(evt.Id, evt.Name, evt.Content, localOnly: false);
                        break;
                    // Both the update and edit operation names replace a snippet's name and
                    // content, whereas the dictionary sync accepts only edit.
                    case "update":
                    case "edit":
                        if (evt.Name is null || evt.Content is null) break;
                        _db.UpdateSnippetContent(evt.Id, evt.Name, evt.Content);
                        break;
                    case "delete":
                        _db.DeleteSnippetIfSynced(evt.Id);
                        break;
                }
            }
            if (response.LastEventId > cursor)
            {
                _settings.Settings.SnippetSyncCursor = response.LastEventId;
                _settings.Save();
            }
            SyncCompleted?.Invoke();
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            _auth.HandleUnauthorized();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Silent on network failure; any other error, such as a failed database write, is
            // left to the caller.
        }
    }
}
