/*
 * Tracks an update reported by the update library and whether the user has already been alerted
 * about that version. HandleUpdateAvailable stores the version and download address and raises
 * UpdateAvailable. MarkAlerted saves that version as alerted, and Start schedules repeated feed
 * checks through TriggerUpdate.
 */
using AutoUpdaterDotNET;

namespace Lanvatro.Services;

public class UpdateService
{
    public const string UpdateFeedUrl = "https://app-updates.example/v1/updates/windows";

    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    private readonly SettingsService _settings;
    private System.Threading.Timer? _checkTimer;

    public event Action? UpdateAvailable;
    public string? AvailableVersion { get; private set; }
    public string? DownloadUrl { get; private set; }
    public bool IsFirstAlert { get; private set; }

    public UpdateService(SettingsService settings)
    {
        _settings = settings;
    }

    public void HandleUpdateAvailable(string version, string url)
    {
        // Download addresses outside the update host are dropped, and the values from any earlier
        // report are kept.
        if (!url.StartsWith("https://app-updates.example/", StringComparison.OrdinalIgnoreCase))
            return;

        AvailableVersion = version;
        DownloadUrl = url;
        // Compared with the version last saved by MarkAlerted: if 2.2 was alerted, a report of 2.2
        // gives false and 2.3 gives true.
        IsFirstAlert = version != _settings.Settings.LastAlertedVersion;
        UpdateAvailable?.Invoke();
    }

    public void MarkAlerted()
    {
        // Does nothing until an update has been accepted.
        if (AvailableVersion is null) return;
        _settings.Settings.LastAlertedVersion = AvailableVersion;
        _settings.Save();
        IsFirstAlert = false;
    }

    /// <summary>
    /// Checks the update feed every 24 hours through TriggerUpdate; the first check is 24 hours
    /// after start, since App already checks at startup.
    /// </summary>
    public void Start()
    {
        // The ??= stops repeated calls to Start from creating a second timer; the callback runs on
        // a thread-pool thread.
        _checkTimer ??= new System.Threading.Timer(_ => TriggerUpdate(), null, CheckInterval, CheckInterval);
    }

    public void TriggerUpdate()
    {
        AutoUpdater.Start(UpdateFeedUrl);
    }
}
