/*
 * Loads the user's settings from settings.json when constructed and writes them back on Save. A
 * missing, unreadable or malformed file yields defaults instead of an error, and a loaded file
 * passes through a hotkey migration before use. Changes to Settings stay in memory until Save is
 * called.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanvatro.Services;

public class AppSettings
{
    /// <summary>
    /// Used when the file does not exist or lacks this property.
    /// </summary>
    public List<string> SelectedLanguages { get; set; } = ["en", "cs", "uk", "ru", "de", "es", "fr", "it"];
    public string SourceLanguage { get; set; } = "";
    public string Tone { get; set; } = "neutral";
    public bool TranslateMode { get; set; } = false;
    public string TargetLanguage { get; set; } = "";
    public string PasteMethod { get; set; } = "clipboard_paste";
    public string HotkeyMode { get; set; } = "hold";
    public string HotkeyKey { get; set; } = "H";
    public string HotkeyModifiers { get; set; } = "Ctrl+Shift";
    public string SelectedMicrophoneId { get; set; } = "";
    public long DictionarySyncCursor { get; set; } = 0;
    public long SnippetSyncCursor { get; set; } = 0;
    public string Theme { get; set; } = "auto"; // "light" | "dark" | "auto"
    public string LastAlertedVersion { get; set; } = "";
    public string UILanguage { get; set; } = "en"; // "en" | "cs" | "uk"
}

public class SettingsService
{
    private readonly string _filePath;
    /// <summary>
    /// Shared by Load and Save; null properties are left out when writing, and when reading, any
    /// property missing from the file keeps its initializer value.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public AppSettings Settings { get; private set; }

    /// <param name="appDataDir">
    /// Directory containing settings.json. Defaults to %APPDATA%\Lanvatro.
    /// </param>
    public SettingsService(string? appDataDir = null)
    {
        // When no directory is given, settings live under the ApplicationData folder in "Lanvatro".
        var dir = appDataDir
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanvatro");
        // Created up front so Save can write without checking for the folder; this throws if the
        // directory cannot be created.
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "settings.json");
        Settings = Load();
    }

    private AppSettings Load()
    {
        if (!File.Exists(_filePath)) return new AppSettings();
        try
        {
            var json = File.ReadAllText(_filePath);
            // A file holding JSON null gives fresh defaults.
            var loaded = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
            MigrateLegacyHotkey(loaded);
            return loaded;
        }
        catch
        {
            // Any read or parse error replaces the whole file's contents with defaults; the bad
            // file stays on disk until the next Save overwrites it.
            return new AppSettings();
        }
    }

    // Hotkeys require modifiers, so settings with no modifiers (empty or "None")
    // and a modifier-only key in HotkeyKey are migrated to Ctrl+Shift+H.
    // double_tap mode is downgraded to hold.
    private static void MigrateLegacyHotkey(AppSettings s)
    {
        var noModifiers = string.IsNullOrWhiteSpace(s.HotkeyModifiers)
                          || s.HotkeyModifiers == "None";
        var hotkeyKeyIsModifierOnly = s.HotkeyKey
            is "LeftCtrl" or "RightAlt" or "RightCtrl" or "LeftShift"
            or "RightShift" or "LeftAlt" or "LWin" or "RWin";

        // Only a bare modifier key with no modifiers is touched; for example, modifiers "Ctrl"
        // with key "LeftCtrl" stay unchanged.
        if (!noModifiers || !hotkeyKeyIsModifierOnly) return;

        var wasDoubleTap = s.HotkeyMode == "double_tap";
        var originalIsCtrlOrShift = s.HotkeyKey is "LeftCtrl" or "RightCtrl"
            or "LeftShift" or "RightShift";

        // double_tap on a Ctrl or Shift key is kept as is, while double_tap on LeftAlt, say,
        // becomes hold on Ctrl+Shift+H.
        if (wasDoubleTap && originalIsCtrlOrShift) return;

        s.HotkeyModifiers = "Ctrl+Shift";
        s.HotkeyKey = "H";
        if (s.HotkeyMode == "double_tap") s.HotkeyMode = "hold";
    }

    public void Save()
    {
        var json = JsonSerializer.Serialize(Settings, JsonOptions);
        // Overwrites the file with the whole Settings object; unlike Load, write failures throw to
        // the caller.
        File.WriteAllText(_filePath, json);
    }
}
