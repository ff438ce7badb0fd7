/*
 * Checks that settings saved to a folder load back in a new service over the same folder, that old
 * hotkey combinations are rewritten on load, and that an unreadable file falls back to defaults.
 * Each test passes its own temp folder to the constructor, so no state is shared between tests.
 */
using Lanvatro.Services;

namespace Lanvatro.Tests;

public class SettingsServiceTests
{
    [Fact]
    public void SavedSettingsLoadBackAndMissingFileGivesDefaults()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var first = new SettingsService(dir);
        // A new folder has no settings file, so the defaults apply, and "hold" is the default
        // mode.
        Assert.Equal("hold", first.Settings.HotkeyMode);
        first.Settings.Theme = "dark";
        first.Settings.SnippetSyncCursor = 42;
        first.Save();

        // The second instance sees only what Save wrote to disk, since it shares nothing with the
        // first instance but the folder.
        var second = new SettingsService(dir);
        Assert.Equal("dark", second.Settings.Theme);
        Assert.Equal(42, second.Settings.SnippetSyncCursor);
    }

    [Theory]
    // A modifier-only key with no modifiers becomes Ctrl+Shift+H, double-tap dropping to hold...
    [InlineData("None", "LeftAlt", "double_tap", "Ctrl+Shift", "H", "hold")]
    [InlineData("", "RightCtrl", "toggle", "Ctrl+Shift", "H", "toggle")]
    // ...except a double-tap on Ctrl or Shift, and any combination that has modifiers.
    [InlineData("None", "LeftShift", "double_tap", "None", "LeftShift", "double_tap")]
    [InlineData("Alt", "LeftCtrl", "hold", "Alt", "LeftCtrl", "hold")]
    public void LegacyHotkeyIsMigrated(string mods, string key, string mode, string wantMods, string wantKey, string wantMode)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The double-dollar raw string keeps single braces as literal JSON, while the double
        // braces interpolate the test values.
        File.WriteAllText(Path.Combine(dir, "settings.json"),
            $$"""{"HotkeyModifiers":"{{mods}}","HotkeyKey":"{{key}}","HotkeyMode":"{{mode}}"}""");

        var s = new SettingsService(dir).Settings;

        Assert.Equal((wantMods, wantKey, wantMode), (s.HotkeyModifiers, s.HotkeyKey, s.HotkeyMode));
    }

    [Fact]
    public void CorruptFileGivesDefaults()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Malformed JSON must not throw from the constructor, and the default modifiers must come
        // back.
        File.WriteAllText(Path.Combine(dir, "settings.json"), "{not json");
        Assert.Equal("Ctrl+Shift", new SettingsService(dir).Settings.HotkeyModifiers);
    }
}
