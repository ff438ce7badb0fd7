using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Lanvatro.Models;
using Lanvatro.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Lanvatro.Views;

public partial class HomeView : UserControl
{
    private readonly DatabaseService _db;
    private readonly LanvatroEngine _engine;
    private readonly ApiClient _api;
    private readonly SettingsService _settings;

    public HomeView()
    {
        InitializeComponent();

        _db = App.Services.GetRequiredService<DatabaseService>();
        _engine = App.Services.GetRequiredService<LanvatroEngine>();
        _api = App.Services.GetRequiredService<ApiClient>();
        _settings = App.Services.GetRequiredService<SettingsService>();

        Loaded += OnLoaded;

        _engine.StateChanged += OnEngineStateChanged;
        _engine.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LanvatroEngine.IsLimitReached))
                Dispatcher.BeginInvoke(() => UpdateUpgradeBanner());
        };
        _engine.ResultReady += _text =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                LoadStats();
                LoadRecentTranscriptions();
                _ = LoadWordUsageAsync();
            });
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateHotkeyHint();
        LoadStats();
        LoadRecentTranscriptions();
        UpdateStatusBanner(_engine.State, _engine.Error);
        UpdateUpgradeBanner();
        _ = LoadWordUsageAsync();
    }

    private void UpdateHotkeyHint()
    {
        var s = _settings.Settings;
        var keyDisplay = PrettyKeyName(s.HotkeyKey);
        var comboDisplay = string.IsNullOrEmpty(s.HotkeyModifiers)
            ? keyDisplay
            : $"{s.HotkeyModifiers}+{keyDisplay}";
        TxtHotkeyHint.Text = string.Format(Lanvatro.Resources.Strings.Home_HoldToRecord, comboDisplay);
    }

    private static string PrettyKeyName(string key) => key switch
    {
        "LeftCtrl" or "RightCtrl" => "Ctrl",
        "LeftShift" or "RightShift" => "Shift",
        "RightAlt" or "LeftAlt" => "Alt",
        "LWin" or "RWin" => "Win",
        _ => key
    };

    private void LoadStats()
    {
        var transcriptions = _db.GetTranscriptions(200);
        var totalWords = transcriptions.Sum(r => r.FormattedText.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);

        var withDuration = transcriptions.Where(r => r.RecordingDurationMs > 0).ToList();
        int avgWpm = 0;
        if (withDuration.Any())
        {
            var words = withDuration.Sum(r => r.FormattedText.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
            var minutes = withDuration.Sum(r => r.RecordingDurationMs) / 60000.0;
            avgWpm = minutes > 0 ? (int)(words / minutes) : 0;
        }

        TxtTotalWords.Text = totalWords.ToString();
        TxtAvgWpm.Text = avgWpm.ToString();
        TxtSessions.Text = transcriptions.Count.ToString();
    }

    private void LoadRecentTranscriptions()
    {
        var recent = _db.GetTranscriptions(5);

        if (recent.Count == 0)
        {
            EmptyState.Visibility = Visibility.Visible;
            TranscriptionList.Visibility = Visibility.Collapsed;
            return;
        }

        EmptyState.Visibility = Visibility.Collapsed;
        TranscriptionList.Visibility = Visibility.Visible;

        var items = recent.Select(r => new TranscriptionItem(
            r.CreatedAt.ToLocalTime().ToString("HH:mm"),
            r.FormattedText
        )).ToList();

        RecentItems.ItemsSource = items;
    }

    private async Task LoadWordUsageAsync()
    {
        if (_engine.IsProUser) return;

        try
        {
            var usage = await _api.FetchWordUsageAsync();
            if (usage.Limit <= 0) return;

            UsageBanner.Visibility = Visibility.Visible;
            TxtWordUsage.Text = string.Format(Lanvatro.Resources.Strings.Home_WordUsage, usage.Used, usage.Limit);
            WordUsageBar.Maximum = usage.Limit;
            WordUsageBar.Value = Math.Min(usage.Used, usage.Limit);

            if (usage.Used >= usage.Limit)
                WordUsageBar.SetResourceReference(ForegroundProperty, "SemanticErrorBrush");
            else if (usage.Used >= usage.Limit * 0.8)
                WordUsageBar.SetResourceReference(ForegroundProperty, "SemanticWarningBrush");
            else
                WordUsageBar.SetResourceReference(ForegroundProperty, "AccentBrush");
        }
        catch (Exception ex)
        {
		#if DEBUG
            System.Diagnostics.Debug.WriteLine($"[HomeView] Failed to load word usage: {ex.Message}");
		#endif
        }
    }

    private void UpdateUpgradeBanner()
    {
        UpgradeBanner.Visibility = _engine.IsLimitReached ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnUpgradeYearlyClicked(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "https://billing.example/account/subscription?plan=yearly",
            UseShellExecute = true
        });
    }

    private void OnUpgradeMonthlyClicked(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "https://billing.example/account/subscription?plan=monthly",
            UseShellExecute = true
        });
    }

    private void OnEngineStateChanged(LanvatroState state)
    {
        Dispatcher.Invoke(() => UpdateStatusBanner(state, _engine.Error));
    }

    private void UpdateStatusBanner(LanvatroState state, string? error)
    {
        if (state == LanvatroState.Idle && error == null)
        {
            StatusBanner.Visibility = Visibility.Collapsed;
            return;
        }

        StatusBanner.Visibility = Visibility.Visible;

        if (error != null)
        {
            StatusBanner.SetResourceReference(Border.BackgroundProperty, "DangerSurfaceBrush");
            StatusDot.SetResourceReference(Shape.FillProperty, "SemanticErrorBrush");
            StatusText.Text = error;
        }
        else if (state == LanvatroState.Recording)
        {
            StatusBanner.SetResourceReference(Border.BackgroundProperty, "ActiveBackgroundBrush");
            StatusDot.SetResourceReference(Shape.FillProperty, "AccentBrush");
            StatusText.Text = Lanvatro.Resources.Strings.Common_Recording;
        }
        else
        {
            StatusBanner.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            StatusDot.SetResourceReference(Shape.FillProperty, "SemanticSuccessBrush");
            StatusText.Text = Lanvatro.Resources.Strings.Common_Processing;
        }
    }

    private record TranscriptionItem(string TimeLabel, string FormattedText);
}
