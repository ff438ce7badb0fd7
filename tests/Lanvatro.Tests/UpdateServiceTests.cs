/*
 * Checks that UpdateService announces an update only when the link's host is the update host,
 * compared case-insensitively. It also checks that MarkAlerted stores the announced version, so
 * after a restart the same version is not a first alert but a newer one is.
 */
using Lanvatro.Services;

namespace Lanvatro.Tests;

public class UpdateServiceTests
{
    [Fact]
    public void OnlyUpdateHostLinksAnnounceAndTheFirstAlertIsRemembered()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var updates = new UpdateService(new SettingsService(dir));
        var announced = 0;
        updates.UpdateAvailable += () => announced++;

        updates.MarkAlerted(); // nothing announced yet: nothing stored
        // The update host appears here only in the path; the URL's actual host decides, so nothing
        // is announced.
        updates.HandleUpdateAvailable("9.9.9", "https://elsewhere.example/app-updates.example/x.exe");
        Assert.Equal((0, null), (announced, updates.AvailableVersion));

        // The upper-case host still matches.
        updates.HandleUpdateAvailable("1.5.0", "https://APP-UPDATES.example/lanvatro-1.5.0.exe");
        Assert.Equal((1, "1.5.0", true), (announced, updates.AvailableVersion, updates.IsFirstAlert));
        updates.MarkAlerted();

        // A restart announcing the same version alerts quietly; a newer one alerts again.
        var restarted = new UpdateService(new SettingsService(dir));
        restarted.HandleUpdateAvailable("1.5.0", "https://app-updates.example/lanvatro-1.5.0.exe");
        Assert.False(restarted.IsFirstAlert);
        restarted.HandleUpdateAvailable("1.6.0", "https://app-updates.example/lanvatro-1.6.0.exe");
        Assert.True(restarted.IsFirstAlert);
    }
}
