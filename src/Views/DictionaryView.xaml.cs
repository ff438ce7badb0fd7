using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Lanvatro.Models;
using Lanvatro.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Lanvatro.Views;

/// <summary>
/// The user's dictionary: words the transcriber should recognise, each with an optional
/// replacement. Changes are stored locally first and then pushed to the server.
/// </summary>
public partial class DictionaryView : UserControl
{
    private readonly DatabaseService _db;
    private readonly ApiClient _api;
    private readonly SyncManager _sync;

    public DictionaryView()
    {
        InitializeComponent();
        _db = App.Services.GetRequiredService<DatabaseService>();
        _api = App.Services.GetRequiredService<ApiClient>();
        _sync = App.Services.GetRequiredService<SyncManager>();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Views are cached and reused by MainViewModel, so Loaded can fire many times; removing
    /// the handler first keeps exactly one subscription.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _sync.SyncCompleted -= OnSyncCompleted;
        _sync.SyncCompleted += OnSyncCompleted;
        Refresh();
    }

    /// <summary>
    /// The unsubscribe keeps a hidden cached view from refreshing on every sync.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _sync.SyncCompleted -= OnSyncCompleted;
    }

    /// <summary>
    /// SyncCompleted may be raised off the UI thread, so the refresh is marshalled through the
    /// Dispatcher.
    /// </summary>
    private void OnSyncCompleted()
    {
        Dispatcher.BeginInvoke(new Action(Refresh));
    }

    private void Refresh()
    {
        var entries = _db.GetDictionaryEntries();
        EmptyState.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EntriesList.Visibility = entries.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        EntriesList.ItemsSource = entries.Select(d => new EntryItem(
            d.EntryId,
            d.Replacement == null ? d.Text : $"{d.Text} → {d.Replacement}"
        )).ToList();
    }

    private void AddWord_Click(object sender, RoutedEventArgs e)
    {
        ShowDialog(null, null, null);
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string entryId) return;
        var entry = _db.GetDictionaryEntries().FirstOrDefault(d => d.EntryId == entryId);
        if (entry == null) return;
        ShowDialog(entryId, entry.Text, entry.Replacement);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string entryId) return;
        _db.DeleteDictionaryEntry(entryId);
        Refresh();
        _ = PushDictionaryAsync("delete", entryId, null, null);
    }

    private void ShowDialog(string? entryId, string? existingWord, string? existingReplacement)
    {
        // The duplicate check compares against every other entry's word, ignoring case; the entry
        // being edited is left out so saving it unchanged is allowed.
        var otherWords = _db.GetDictionaryEntries()
            .Where(d => d.EntryId != entryId)
            .Select(d => d.Text)
            .ToList();
        var dialog = new DictionaryEntryDialog(existingWord, existingReplacement,
            word => otherWords.Any(w => string.Equals(w, word, StringComparison.OrdinalIgnoreCase)))
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() != true) return;

        var text = dialog.WordText;
        var replacement = dialog.ReplacementText;

        // A null entryId means the dialog was opened from Add.
        if (entryId == null)
        {
            var newId = Guid.NewGuid().ToString();
            _db.AddDictionaryEntry(newId, text, replacement);
            Refresh();
            _ = PushDictionaryAsync("add", newId, text, replacement);
        }
        else
        {
            _db.UpdateText(entryId, text);
            _db.UpdateReplacement(entryId, replacement);
            Refresh();
            _ = PushDictionaryAsync("edit", entryId, text, replacement);
        }
    }

    /// <summary>
    /// Fire-and-forget push: exceptions are caught here so the discarded task never faults
    /// unobserved, and the local change stands.
    /// </summary>
    private async Task PushDictionaryAsync(string op, string id, string? text, string? replacement)
    {
        try { await _api.PushDictionaryEventsAsync([new DictionaryEvent(op, id, text, replacement)]); }
        catch { }
    }

    private record EntryItem(string EntryId, string Label);
}
