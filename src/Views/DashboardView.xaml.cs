/*
 * Shows a user's typing statistics for a chosen period: summary numbers, a WPM line chart, rank,
 * streak, challenge, achievements, records and milestone panels, a daily activity heatmap and
 * transcription costs. The constructor takes the API client and stats manager from App.Services
 * and sets up the chart axes once. On Loaded, the stats load is awaited, and then the heatmap and
 * usage loads start without being awaited. The period buttons and LoadStatsAsync share
 * _currentPeriod, which decides whether a finished load may write to the screen. New gamification
 * events from a stats load play one at a time in the toast banner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lanvatro.Models;
using Lanvatro.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore.SkiaSharpView.WPF;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Strings = Lanvatro.Resources.Strings;

namespace Lanvatro.Views;

public partial class DashboardView : UserControl
{
    private readonly ApiClient _api;
    private readonly StatsSyncManager _stats;
    /// <summary>
    /// This is the period loaded on first display. Period_Click changes it, and LoadStatsAsync
    /// compares its own period with it before writing results or errors.
    /// </summary>
    private string _currentPeriod = "week";

    // Theme colors for charts
    private static readonly SKColor AccentColor = SKColor.Parse("#E85D75");

    public DashboardView()
    {
        // InitializeComponent has to run first, because InitChart reaches WpmChart, which the XAML
        // creates. GetRequiredService throws if either service is not registered.
        InitializeComponent();
        _api = App.Services.GetRequiredService<ApiClient>();
        _stats = App.Services.GetRequiredService<StatsSyncManager>();
        InitChart();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Creates exactly one X axis and one Y axis. UpdateChart casts XAxes.First() and YAxes.First()
    /// to Axis, so these collections must stay non-empty and keep Axis instances.
    /// </summary>
    private void InitChart()
    {
        WpmChart.Series = [];
        WpmChart.XAxes =
        [
            new Axis
            {
                Labels = [],
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#7A7268")),
                TextSize = 11,
                SeparatorsPaint = null,
            },
        ];
        WpmChart.YAxes =
        [
            new Axis
            {
                // Only the Y axis draws separators, as dashed lines of 3 drawn and 3 skipped; the
                // X axis sets SeparatorsPaint to null.
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#7A7268")),
                TextSize = 11,
                SeparatorsPaint = new SolidColorPaint
                {
                    Color = SKColor.Parse("#352F2D"),
                    StrokeThickness = 1,
                    PathEffect = new DashEffect([3, 3]),
                },
            },
        ];
        WpmChart.DrawMarginFrame = null;
        WpmChart.TooltipBackgroundPaint = new SolidColorPaint(SKColor.Parse("#352F2D"));
        WpmChart.TooltipTextPaint = new SolidColorPaint(SKColors.White);
    }

    /// <summary>
    /// WPF can raise Loaded again when the view is re-attached, and each time everything reloads.
    /// Heatmap and usage handle their own exceptions, so nothing is lost by not awaiting them.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await LoadStatsAsync(_currentPeriod);
        _ = LoadHeatmapAsync();
        _ = LoadUsageAsync();
    }

    private void Period_Click(object sender, RoutedEventArgs e)
    {
        // The Tag carries the period string. Senders that are not Buttons, or have no string Tag,
        // are ignored.
        if ((sender as Button)?.Tag is string period)
        {
            _currentPeriod = period;
            UpdatePeriodButtons(period);
            // Clicks are not cancelled; LoadStatsAsync drops a response whose period is no longer
            // the current one, so a slow earlier response cannot overwrite the newer numbers.
            _ = LoadStatsAsync(period);
        }
    }

    /// <summary>
    /// Each button compares the period with its own literal, so an unknown period leaves all three
    /// in the inactive style.
    /// </summary>
    private void UpdatePeriodButtons(string active)
    {
        // Resource references, so the buttons follow the theme when ThemeManager swaps it.
        BtnDay.SetResourceReference(StyleProperty, active == "day" ? "PeriodButtonActiveStyle" : "PeriodButtonStyle");
        BtnWeek.SetResourceReference(StyleProperty, active == "week" ? "PeriodButtonActiveStyle" : "PeriodButtonStyle");
        BtnMonth.SetResourceReference(StyleProperty, active == "month" ? "PeriodButtonActiveStyle" : "PeriodButtonStyle");
    }

    /// <summary>
    /// First clears any old error and puts "…" placeholders in the four numbers. Example of a stale
    /// result: click Week, then Day; if the week response arrives last, period is "week" while
    /// _currentPeriod is "day", so the method returns without writing.
    /// </summary>
    private async Task LoadStatsAsync(string period)
    {
        StatsError.Visibility = Visibility.Collapsed;
        TxtTotalWords.Text = "…";
        TxtAvgWpm.Text = "…";
        TxtSessions.Text = "…";
        TxtBestWpm.Text = "…";

        try
        {
            // A null result becomes an exception, so a failed fetch and a thrown error both reach
            // the same error display.
            var resp = await _stats.SyncAndFetchAsync(period) ?? throw new Exception("Failed to fetch stats");
            // A response, or a failure, for a period the user has since left is dropped.
            if (period != _currentPeriod) return;
            TxtTotalWords.Text = resp.TotalWords.ToString("N0");
            TxtAvgWpm.Text = resp.AvgWpm.ToString();
            TxtSessions.Text = resp.TotalSessions.ToString();
            TxtBestWpm.Text = resp.BestWpm.ToString();

            // The chart's Y axis is capped at the period's best WPM.
            UpdateChart(resp.Chart, resp.BestWpm);
            UpdateGamification(resp.Gamification);

            // When Gamification is null, the null-conditional makes the comparison false, so no
            // toasts start.
            if (resp.Gamification?.NewEvents.Length > 0)
            {
                _ = ShowGamificationEventsAsync(resp.Gamification.NewEvents);
            }
        }
        catch (Exception ex)
        {
            if (period != _currentPeriod) return;
            StatsError.Text = string.Format(Strings.Common_FailedToLoadStats, ex.Message);
            StatsError.Visibility = Visibility.Visible;
            TxtTotalWords.Text = "—";
            TxtAvgWpm.Text = "—";
            TxtSessions.Text = "—";
            TxtBestWpm.Text = "—";
            // An empty array with 0 removes the line series and lets the Y axis scale freely.
            UpdateChart([], 0);
        }
    }

    /// <summary>
    /// A null state hides all six sections. Otherwise rank, streak, achievements and records are
    /// always shown, while challenge and milestone appear only when their data is present.
    /// </summary>
    private void UpdateGamification(GamificationState? gam)
    {
        if (gam is null)
        {
            RankSection.Visibility = Visibility.Collapsed;
            StreakSection.Visibility = Visibility.Collapsed;
            ChallengeSection.Visibility = Visibility.Collapsed;
            AchievementsSection.Visibility = Visibility.Collapsed;
            RecordsSection.Visibility = Visibility.Collapsed;
            MilestoneSection.Visibility = Visibility.Collapsed;
            return;
        }

        // Rank
        RankSection.Visibility = Visibility.Visible;
        TxtRankLevel.Text = gam.Rank.Level.ToString();
        TxtRankName.Text = LocalizedRankName(gam.Rank.Level, gam.Rank.Name);
        // A section that was collapsed has no ActualWidth until a layout pass, so one runs before
        // each bar is sized. The 92 and 32 are the section's non-bar space. Progress is taken as a
        // 0 to 1 fraction and is not capped above.
        UpdateLayout();
        // Example: Progress 0.5 with ActualWidth 292 gives (292 − 92) × 0.5 = 100. Math.Max keeps
        // the width at 0 when the section is narrower than 92.
        RankProgressBar.Width = Math.Max(0, gam.Rank.Progress * (RankSection.ActualWidth - 92));
        TxtRankProgress.Text = $"{gam.Rank.TotalWords:N0} / {gam.Rank.NextThreshold:N0} words";

        // Streak
        StreakSection.Visibility = Visibility.Visible;
        TxtStreakCurrent.Text = gam.Streak.Current.ToString();
        TxtStreakBest.Text = gam.Streak.Best.ToString();
        TxtStreakFreezes.Text = gam.Streak.FreezesRemaining.ToString();

        // Challenge
        if (gam.Challenge is not null)
        {
            ChallengeSection.Visibility = Visibility.Visible;
            TxtChallengeDesc.Text = LocalizedChallengeDescription(gam.Challenge.Type, gam.Challenge.Description);
            // Example: Progress 30 with Target 120 gives 0.25. The value is capped at 1 when the
            // target is exceeded, and a Target of 0 gives 0 instead of dividing by zero.
            var pct = gam.Challenge.Target > 0
                ? Math.Min(1.0, (double)gam.Challenge.Progress / gam.Challenge.Target) : 0;
            UpdateLayout();
            ChallengeProgressBar.Width = Math.Max(0, pct * (ChallengeSection.ActualWidth - 32));
            TxtChallengeProgress.Text = gam.Challenge.Completed
                ? Strings.Dashboard_Completed
                : $"{gam.Challenge.Progress} / {gam.Challenge.Target}";
        }
        else
        {
            ChallengeSection.Visibility = Visibility.Collapsed;
        }

        // Achievements
        AchievementsSection.Visibility = Visibility.Visible;
        // The total comes from the server, not from the number of AchievementDefinitions.All
        // entries drawn in the grid.
        TxtAchievementCount.Text = $"{gam.Achievements.Length}/{gam.AchievementsTotal}";
        BuildAchievementsGrid(gam.Achievements);

        // Records
        RecordsSection.Visibility = Visibility.Visible;
        // Records of zero or less show a dash instead of a number.
        TxtRecBestWpm.Text = gam.Records.BestWpmEver > 0 ? gam.Records.BestWpmEver.ToString() : "—";
        TxtRecLongest.Text = gam.Records.LongestSessionMs > 0
            ? $"{gam.Records.LongestSessionMs / 60000}m {gam.Records.LongestSessionMs % 60000 / 1000}s" : "—";
        TxtRecMostWords.Text = gam.Records.MostWordsDay > 0 ? gam.Records.MostWordsDay.ToString("N0") : "—";
        // Index 0 is Sunday, the same order as DayOfWeek. Any weekday value outside 0–6 shows a
        // dash.
        string[] dayNames = [Strings.Day_Sun, Strings.Day_Mon, Strings.Day_Tue, Strings.Day_Wed, Strings.Day_Thu, Strings.Day_Fri, Strings.Day_Sat];
        TxtRecBestDay.Text = gam.Records.MostProductiveWeekday is >= 0 and <= 6
            ? dayNames[gam.Records.MostProductiveWeekday]
            : "—";

        // Milestone
        if (gam.Milestone is not null)
        {
            MilestoneSection.Visibility = Visibility.Visible;
            TxtMilestoneBooks.Text = $"{gam.Milestone.CurrentBook} → {gam.Milestone.NextBook}";
            UpdateLayout();
            MilestoneProgressBar.Width = Math.Max(0, gam.Milestone.Progress * (MilestoneSection.ActualWidth - 32));
            TxtMilestoneProgress.Text = $"{gam.Milestone.CurrentBookWords:N0} / {gam.Milestone.NextBookWords:N0} words";
        }
        else
        {
            MilestoneSection.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Builds a resource key from the level, for example level 3 gives "Rank_Level3", and looks it
    /// up in Strings.Culture. A missing or empty entry falls back to the text sent by the server.
    /// The three helpers below follow the same pattern with their own key formats.
    /// </summary>
    private static string LocalizedRankName(int level, string fallback)
        => Strings.ResourceManager.GetString($"Rank_Level{level}", Strings.Culture) is { Length: > 0 } v ? v : fallback;

    private static string LocalizedChallengeDescription(string type, string fallback)
        => Strings.ResourceManager.GetString($"Challenge_{type}", Strings.Culture) is { Length: > 0 } v ? v : fallback;

    private static string LocalizedAchievementName(string key, string fallback)
        => Strings.ResourceManager.GetString($"Achievement_{key}_Name", Strings.Culture) is { Length: > 0 } v ? v : fallback;

    private static string LocalizedAchievementDescription(string key, string fallback)
        => Strings.ResourceManager.GetString($"Achievement_{key}_Description", Strings.Culture) is { Length: > 0 } v ? v : fallback;

    /// <summary>
    /// Rebuilds every badge from scratch on each stats load. Every defined achievement is drawn,
    /// and unlocked keys that have no definition are not shown. Duplicate unlocked keys do no harm,
    /// because they go into a set. Brushes are looked up once when the badges are built.
    /// FindResource throws if a resource key is missing.
    /// </summary>
    private void BuildAchievementsGrid(AchievementInfo[] unlocked)
    {
        AchievementsGrid.Children.Clear();
        var unlockedKeys = new HashSet<string>(unlocked.Select(a => a.Key));

        foreach (var def in AchievementDefinitions.All)
        {
            var isUnlocked = unlockedKeys.Contains(def.Key);
            var badge = new Border
            {
                Width = 64,
                Height = 72,
                Margin = new Thickness(4),
                Background = isUnlocked
                    ? (Brush)FindResource("SurfaceBrush")
                    : new SolidColorBrush(Color.FromArgb(40, 80, 80, 80)),
                CornerRadius = new CornerRadius(8),
                Opacity = isUnlocked ? 1.0 : 0.4,
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = def.Icon, FontSize = 22,
                            HorizontalAlignment = HorizontalAlignment.Center,
                        },
                        new TextBlock
                        {
                            Text = LocalizedAchievementName(def.Key, def.Name),
                            FontSize = 9,
                            Foreground = isUnlocked
                                ? (Brush)FindResource("TextPrimaryBrush")
                                : (Brush)FindResource("TextSecondaryBrush"),
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center,
                            Margin = new Thickness(2, 4, 2, 0),
                        },
                    },
                },
                ToolTip = LocalizedAchievementDescription(def.Key, def.Description),
            };
            AchievementsGrid.Children.Add(badge);
        }
    }

    /// <summary>
    /// Plays events one after another: each one stays visible for 3000 ms, is hidden, and is
    /// followed by a 400 ms gap before the next. Event types other than achievements and rank or
    /// level ups are skipped with no delay.
    /// </summary>
    private async Task ShowGamificationEventsAsync(GamificationEvent[] events)
    {
        foreach (var ev in events)
        {
            string icon, title;
            string subtitle;
            if (ev.Type == "achievement_unlocked")
            {
                // An achievement key with no definition still gets a toast, with the trophy icon
                // and the raw key as the fallback name.
                var def = AchievementDefinitions.All.FirstOrDefault(d => d.Key == ev.Key);
                icon = def?.Icon ?? "🏆";
                title = Strings.Toast_AchievementUnlocked;
                subtitle = LocalizedAchievementName(ev.Key ?? "", def?.Name ?? ev.Key ?? "");
            }
            else if (ev.Type == "rank_up" || ev.Type == "level_up")
            {
                icon = "⭐";
                title = Strings.Toast_RankUp;
                // When the event has a level, the name goes through the rank localizer, with
                // ev.Name as the fallback.
                subtitle = ev.Level is int lvl
                    ? LocalizedRankName(lvl, ev.Name ?? "")
                    : ev.Name ?? $"Level {ev.Level}";
            }
            else continue;

            ToastIcon.Text = icon;
            ToastTitle.Text = title;
            ToastSubtitle.Text = subtitle;
            ToastBanner.Visibility = Visibility.Visible;

            // Auto-hide after 3 seconds
            await Task.Delay(3000);
            ToastBanner.Visibility = Visibility.Collapsed;
            await Task.Delay(400);
        }
    }

    private async Task LoadHeatmapAsync()
    {
        try
        {
            // Days with no entries leave HeatmapSection untouched. Any exception is swallowed,
            // including a throw from BuildHeatmap after the section was already made visible.
            var heatmap = await _api.FetchHeatmapAsync(12);
            if (heatmap.Days.Length == 0) return;

            HeatmapSection.Visibility = Visibility.Visible;
            BuildHeatmap(heatmap.Days);
        }
        catch { /* silently fail — heatmap is optional */ }
    }

    /// <summary>
    /// The caller passes only a non-empty array, so Max does not throw. Duplicate Date values make
    /// ToDictionary throw.
    /// </summary>
    private void BuildHeatmap(HeatmapDay[] days)
    {
        HeatmapGrid.Children.Clear();

        var dayLookup = days.ToDictionary(d => d.Date, d => d.Words);
        var maxWords = days.Max(d => d.Words);
        // Guards the division below when every day has zero words.
        if (maxWords == 0) maxWords = 1;

        var today = DateTime.Today;

        // 52 weeks = 364 days; start from the beginning of that range
        var start = today.AddDays(-(int)today.DayOfWeek - 52 * 7 + 7);

        // Generate all cells in order (row-major: day 0‑6 of week 0, then day 0‑6 of week 1, ...)
        for (var date = start; date <= today; date = date.AddDays(1))
        {
            // Uses invariant yyyy-MM-dd formatting, so the keys match the Date strings in
            // dayLookup whatever the UI culture. Days with no entry count as 0.
            var key = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var words = dayLookup.GetValueOrDefault(key, 0);
            // Scaled by 1.5 and capped at 1, so any day at two-thirds of the maximum or above is
            // at full strength. Example: 300 words against a maximum of 900 gives 0.5.
            var intensity = words > 0 ? Math.Min(1.0, (double)words / maxWords * 1.5) : 0;
            // Days with no words get a faint translucent gray. Otherwise the red channel grows
            // with intensity, and green and blue are raised by up to 50 at low intensity.
            var color = words == 0
                ? Color.FromArgb(30, 128, 128, 128)
                : Color.FromRgb(
                    (byte)(AccentColor.Red * intensity),
                    (byte)(AccentColor.Green + (1 - intensity) * 50),
                    (byte)(AccentColor.Blue + (1 - intensity) * 50));

            var cell = new System.Windows.Shapes.Rectangle
            {
                Width = 10,
                Height = 10,
                RadiusX = 2,
                RadiusY = 2,
                Fill = new SolidColorBrush(color),
                Margin = new Thickness(1),
                ToolTip = $"{key}: {words} words",
            };
            HeatmapGrid.Children.Add(cell);
        }
    }

    /// <summary>
    /// Redraws the WPM line on the axes InitChart created. The Y axis starts at 0 and tops out at
    /// bestWpm, or scales to the data when bestWpm is 0; an empty array leaves no series.
    /// </summary>
    private void UpdateChart(ChartPoint[] points, int bestWpm)
    {
        // Relies on the single Axis instances that InitChart created.
        var xAxis = (Axis)WpmChart.XAxes.First();
        var yAxis = (Axis)WpmChart.YAxes.First();
        // There is one label per point, in the same order as the WPM values.
        xAxis.Labels = points.Select(FormatChartLabel).ToArray();
        yAxis.MinLimit = 0;
        yAxis.MaxLimit = bestWpm > 0 ? bestWpm : null;

        WpmChart.Series = points.Length == 0
            ? []
            : [
                new LineSeries<int>
                {
                    Values = points.Select(p => p.Wpm).ToArray(),
                    Stroke = new SolidColorPaint(AccentColor) { StrokeThickness = 2 },
                    Fill = null,
                    GeometrySize = 6,
                    GeometryStroke = new SolidColorPaint(AccentColor) { StrokeThickness = 2 },
                },
            ];
    }

    private static string FormatChartLabel(ChartPoint p)
    {
        // Hourly points use their hour label. For dates, the first five characters are dropped, so
        // yyyy-MM-dd shows as MM-dd, and a date of exactly five characters yields an empty label.
        if (p.Hour is not null) return p.Hour;
        if (p.Date is { Length: >= 5 } d) return d[5..];
        return p.Date ?? "";
    }

    private async Task LoadUsageAsync()
    {
        // Follows the same pattern as stats: placeholders first, then values, or dashes and an
        // error text. On failure, ProviderList keeps whatever it showed before.
        CostError.Visibility = Visibility.Collapsed;
        TxtTotalCost.Text = "…";
        TxtAudioMinutes.Text = "…";

        try
        {
            var resp = await _api.FetchUsageAsync("all");
            // The total cost shows four decimals and the audio minutes show one.
            TxtTotalCost.Text = $"${resp.TotalCostUsd:F4}";
            TxtAudioMinutes.Text = $"{resp.TotalAudioMinutes:F1}";
            ProviderList.ItemsSource = resp.ProviderCosts
                .Select(p => new ProviderRow(p.Provider, p.Transcriptions, $"${p.CostUsd:F4}"))
                .ToList();
        }
        catch (Exception ex)
        {
            CostError.Text = string.Format(Strings.Common_FailedToLoadUsage, ex.Message);
            CostError.Visibility = Visibility.Visible;
            TxtTotalCost.Text = "—";
            TxtAudioMinutes.Text = "—";
        }
    }

    /// <summary>
    /// This is the row type for ProviderList, with the cost already formatted as text.
    /// </summary>
    private record ProviderRow(string Provider, int Transcriptions, string CostFormatted);
}
