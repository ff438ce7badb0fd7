/*
 * Lists stored snippets and lets the user add, edit, delete and copy them, and toggle reveal on
 * local-only rows. Each change is written to DatabaseService first and the list is rebuilt. For
 * snippets that are not local-only, a SnippetEvent is then sent through ApiClient without waiting,
 * and any failure is ignored. While the view is loaded, a SyncManager completion triggers the same
 * rebuild on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Lanvatro.Models;
using Lanvatro.Services;
using Lanvatro.ViewModels;

namespace Lanvatro.Views
{
    public partial class SnippetsView : UserControl
    {
        private readonly DatabaseService _db;
        private readonly ApiClient _api;
        private readonly SyncManager _sync;

        public SnippetsView()
        {
            InitializeComponent();
            _db = App.Services.GetRequiredService<DatabaseService>();
            _api = App.Services.GetRequiredService<ApiClient>();
            _sync = App.Services.GetRequiredService<SyncManager>();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing the handler before adding it leaves one subscription if Loaded fires twice
            // without an Unloaded in between.
            _sync.SyncCompleted -= OnSyncCompleted;
            _sync.SyncCompleted += OnSyncCompleted;
            Refresh();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _sync.SyncCompleted -= OnSyncCompleted;
            // With no list bound, the next Refresh finds no previous rows, so reveal state is
            // reset after the view unloads.
            SnippetsList.ItemsSource = null;
        }

        private void OnSyncCompleted()
        {
            // Queues Refresh on this view's dispatcher, the thread that owns the controls Refresh
            // changes.
            Dispatcher.BeginInvoke(new Action(Refresh));
        }

        private void Refresh()
        {
            // Keeps reveal state across a rebuild by collecting the ids of revealed local-only
            // rows. With nothing bound yet, the set is empty, so every row starts hidden.
            var prevRevealed = (SnippetsList.ItemsSource as List<SnippetRowViewModel>)
                ?.Where(r => r.IsRevealed && r.LocalOnly).Select(r => r.EntryId).ToHashSet()
                ?? new HashSet<string>();
            var snippets = _db.GetSnippets();
            EmptyState.Visibility = snippets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            SnippetsList.Visibility = snippets.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Rows are new objects on each refresh. A row is revealed only if it is still
            // local-only and its id was in the saved set, so a snippet changed to synced comes
            // back hidden.
            SnippetsList.ItemsSource = snippets.Select(s => new SnippetRowViewModel(s.EntryId, s.Name, s.Content, s.LocalOnly)
            {
                IsRevealed = s.LocalOnly && prevRevealed.Contains(s.EntryId)
            }).ToList();
        }

        private void AddSnippet_Click(object sender, RoutedEventArgs e)
        {
            ShowDialog(null, null, null, false);
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Empty content is skipped. Clipboard exceptions are swallowed, so a failed copy does
            // nothing.
            if (sender is FrameworkElement fe && fe.Tag is string content && content.Length > 0)
            {
                try { Clipboard.SetDataObject(content, true); }
                catch { }
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string entryId) return;
            // Reads the stored values fresh, so the dialog shows what is in the database rather
            // than what the row displays.
            var entries = _db.GetSnippets();
            var entry = entries.FirstOrDefault(s => s.EntryId == entryId);
            if (entry == null) return;
            ShowDialog(entryId, entry.Name, entry.Content, entry.LocalOnly);
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string entryId) return;
            // The row is captured before the delete because Refresh removes it. If it is missing
            // from the bound list, no remote delete is sent.
            var row = (SnippetsList.ItemsSource as List<SnippetRowViewModel>)?.FirstOrDefault(s => s.EntryId == entryId);
            _db.DeleteSnippet(entryId);
            Refresh();
            if (row is { LocalOnly: false })
            {
                try { await _api.PushSnippetEventsAsync([new SnippetEvent("delete", entryId, null, null)]); }
                catch { }
            }
        }

        private void SnippetCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is SnippetRowViewModel row && row.LocalOnly)
                row.IsRevealed = !row.IsRevealed;
        }

        /// <summary>
        /// A null entryId means add. wasLocalOnly is the stored flag before the edit.
        /// </summary>
        private void ShowDialog(string entryId, string existingName, string existingContent, bool wasLocalOnly = false)
        {
            var dialog = new SnippetDialog(existingName, existingContent, wasLocalOnly) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true) return;

            var name = dialog.SnippetName;
            var content = dialog.SnippetContent;
            var localOnly = dialog.LocalOnly;

            if (entryId == null)
            {
                var newId = Guid.NewGuid().ToString();
                _db.AddSnippet(newId, name, content, localOnly);
                Refresh();
                if (!localOnly) _ = PushSnippetAsync("add", newId, name, content);
            }
            else
            {
                _db.UpdateSnippet(entryId, name, content, localOnly);
                Refresh();
                // Synced to local sends delete, local to synced sends add, synced to synced sends
                // edit, and local to local sends nothing.
                if (!wasLocalOnly && localOnly)
                    _ = PushSnippetAsync("delete", entryId, name, content);
                else if (wasLocalOnly && !localOnly)
                    _ = PushSnippetAsync("add", entryId, name, content);
                else if (!localOnly)
                    _ = PushSnippetAsync("edit", entryId, name, content);
            }
        }

        /// <summary>
        /// Callers discard this task. The catch keeps it from faulting, and a failed push is not
        /// retried here.
        /// </summary>
        private async Task PushSnippetAsync(string op, string id, string? name, string? content)
        {
            try { await _api.PushSnippetEventsAsync([new SnippetEvent(op, id, name, content)]); }
            catch { }
        }
    }
}
