using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Lanvatro.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Lanvatro.Views;

/// <summary>
/// The locally saved transcriptions, newest first, each with a copy button.
/// </summary>
public partial class HistoryView : UserControl
{
    // The local cache is pruned to seven days at sign-in, so this cap is rarely reached.
    private const int MaxItems = 500;

    private readonly DatabaseService _db;
    private readonly LanvatroEngine _engine;

    public HistoryView()
    {
        InitializeComponent();

        _db = App.Services.GetRequiredService<DatabaseService>();
        _engine = App.Services.GetRequiredService<LanvatroEngine>();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Views are cached and reused by MainViewModel, so Loaded can fire many times; removing
    /// the handler first keeps exactly one subscription.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _engine.ResultReady -= OnResultReady;
        _engine.ResultReady += OnResultReady;
        Refresh();
    }

    /// <summary>
    /// A hidden view does not refresh; the next Loaded catches up on results it missed.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _engine.ResultReady -= OnResultReady;
    }

    /// <summary>
    /// ResultReady may be raised off the UI thread, so the refresh is marshalled through the
    /// Dispatcher.
    /// </summary>
    private void OnResultReady(string text)
    {
        Dispatcher.BeginInvoke(new Action(Refresh));
    }

    private void Refresh()
    {
        var rows = _db.GetTranscriptions(MaxItems);
        EmptyState.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        HistoryList.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // CreatedAt is stored in UTC and shown in local time.
        HistoryList.ItemsSource = rows.Select(r => new HistoryItem(
            r.CreatedAt.ToLocalTime().ToString("g"),
            r.FormattedText
        )).ToList();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string text && text.Length > 0)
        {
            // Clipboard access can throw when another process holds it; a failed copy is
            // silently ignored.
            try { Clipboard.SetDataObject(text, true); }
            catch { }
        }
    }

    private record HistoryItem(string TimeLabel, string FormattedText);
}
