// Stand-in for the AutoUpdater.NET package (not served here): only the members Lanvatro calls. Start downloads
// the update feed, lets ParseUpdateInfoEvent turn it into an UpdateInfoEventArgs and opens the download link in the
// browser when the feed's version is newer than the running one. It has no window of its own, so the settings
// that shape the real library's dialog are only stored.
#nullable enable
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace AutoUpdaterDotNET;

/// <summary>Handler that turns the feed text into update info.</summary>
public delegate void ParseUpdateInfoHandler(ParseUpdateInfoEventArgs args);

/// <summary>Checks an update feed and hands a newer version's download link to the browser.</summary>
public static class AutoUpdater
{
    private static readonly HttpClient Http = new();

    // Kept for the callers; without a dialog there is nothing for them to change.
    public static bool RunUpdateAsAdmin { get; set; }
    public static bool ShowRemindLaterButton { get; set; }
    public static bool ShowSkipButton { get; set; }
    public static bool Mandatory { get; set; }

    /// <summary>When false, failures of the check (network, parsing, opening the link) are swallowed.</summary>
    public static bool ReportErrors { get; set; }

    /// <summary>Sent as the User-Agent header of the feed request when set.</summary>
    public static string? HttpUserAgent { get; set; }

    /// <summary>Raised with the downloaded feed text; the handler sets UpdateInfo.</summary>
    public static event ParseUpdateInfoHandler? ParseUpdateInfoEvent;

    /// <summary>
    /// Runs one check against the feed at <paramref name="url"/>. The returned task ends when the check does;
    /// it faults only when ReportErrors is true.
    /// </summary>
    // Not marked async itself, so callers that drop the task get no "not awaited" warning.
    public static Task Start(string url) => CheckAsync(url);

    private static async Task CheckAsync(string url)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (HttpUserAgent is not null)
                request.Headers.TryAddWithoutValidation("User-Agent", HttpUserAgent);
            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var args = new ParseUpdateInfoEventArgs(await response.Content.ReadAsStringAsync());
            ParseUpdateInfoEvent?.Invoke(args);
            // Without a handler (or one that leaves UpdateInfo unset) there is nothing to compare.
            if (args.UpdateInfo is not { } info) return;

            // A feed version with fewer parts is never newer than the same numbers with trailing zeros,
            // e.g. "1.4.2" against the running 1.4.2.0.
            var remote = new Version(info.CurrentVersion!);
            var running = Assembly.GetEntryAssembly()!.GetName().Version!;
            if (remote <= running) return;

            Process.Start(new ProcessStartInfo(info.DownloadURL!) { UseShellExecute = true });
        }
        catch when (!ReportErrors)
        {
            // Update checks are best-effort; failures stay silent unless ReportErrors is set.
        }
    }
}

/// <summary>The downloaded feed, and the update info its parser fills in.</summary>
public class ParseUpdateInfoEventArgs : EventArgs
{
    public ParseUpdateInfoEventArgs(string remoteData)
    {
        RemoteData = remoteData;
    }

    public string RemoteData { get; }
    public UpdateInfoEventArgs? UpdateInfo { get; set; }
}

/// <summary>What the feed announces: the newest version and where to get it.</summary>
public class UpdateInfoEventArgs : EventArgs
{
    public string? CurrentVersion { get; set; }
    public string? DownloadURL { get; set; }
    public string? ChangelogURL { get; set; }
    public Mandatory? Mandatory { get; set; }
    public CheckSum? CheckSum { get; set; }
}

/// <summary>Whether the announced update is mandatory.</summary>
public class Mandatory
{
    public bool Value { get; set; }
}

/// <summary>Checksum of the announced download; the stand-in downloads nothing, so it is only carried along.</summary>
public class CheckSum
{
    public string? Value { get; set; }
    public string? HashingAlgorithm { get; set; }
}
