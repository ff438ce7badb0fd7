using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lanvatro.Models;
using Lanvatro.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Lanvatro.Views;

/// <summary>
/// The settings that have no screen of their own. Each change is saved at once; the guard flag
/// keeps the filling of the controls from being written back to settings.
/// </summary>
public partial class SettingsView : UserControl
{
    // Modifier names in the order they are written, e.g. "Ctrl+Shift"; App parses the same names.
    private static readonly (ModifierKeys Modifier, string Name)[] ModifierNames =
    [
        (ModifierKeys.Control, "Ctrl"),
        (ModifierKeys.Shift, "Shift"),
        (ModifierKeys.Alt, "Alt"),
        (ModifierKeys.Windows, "Win")
    ];

    private readonly SettingsService _settings;
    private readonly HotKeyManager _hotkeys;
    private readonly AuthManager _auth;
    private readonly UpdateService _updates;
    private bool _loading = true;

    public SettingsView()
    {
        InitializeComponent();

        _settings = App.Services.GetRequiredService<SettingsService>();
        _hotkeys = App.Services.GetRequiredService<HotKeyManager>();
        _auth = App.Services.GetRequiredService<AuthManager>();
        _updates = App.Services.GetRequiredService<UpdateService>();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// The combo items carry an enum value or a plain string in their Tag; this is the string
    /// each one is stored as in settings.
    /// </summary>
    private static string SettingOf(object? tag) => tag switch
    {
        HotkeyMode.Hold => "hold",
        HotkeyMode.Toggle => "toggle",
        PasteMethod.Auto => "auto",
        PasteMethod.ClipboardPaste => "clipboard_paste",
        PasteMethod.ClipboardOnly => "clipboard_only",
        PasteMethod.CharacterInput => "character_input",
        Models.Language.Auto => "",
        Models.Language.Ukrainian => "uk",
        Models.Language.English => "en",
        Models.Language.German => "de",
        Models.Language.French => "fr",
        Models.Language.Spanish => "es",
        Models.Language.Polish => "pl",
        Models.Language.Russian => "ru",
        string s => s,
        _ => ""
    };

    /// <summary>
    /// Views are cached and reused by MainViewModel, so Loaded can fire many times; removing
    /// the handler first keeps exactly one subscription.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _updates.UpdateAvailable -= OnUpdateAvailable;
        _updates.UpdateAvailable += OnUpdateAvailable;

        // Set while the controls are filled, since selecting items and checking the box raise
        // their change events.
        _loading = true;
        var s = _settings.Settings;
        ShowHotkey();
        Select(CmbHotkeyMode, s.HotkeyMode);
        Select(CmbPasteMethod, s.PasteMethod);
        Select(CmbSourceLanguage, s.SourceLanguage);
        ChkTranslate.IsChecked = s.TranslateMode;
        Select(CmbTargetLanguage, s.TargetLanguage);
        Select(CmbTheme, s.Theme);
        Select(CmbUILanguage, s.UILanguage);
        _loading = false;

        TxtAccount.Text = _auth.DisplayName ?? _auth.UserEmail ?? "";
        ShowUpdate();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _updates.UpdateAvailable -= OnUpdateAvailable;
    }

    /// <summary>
    /// A stored value with no matching item, e.g. a language this list does not offer, leaves
    /// the box with no selection.
    /// </summary>
    private static void Select(ComboBox combo, string value)
    {
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => SettingOf(i.Tag) == value);
    }

    private static string SelectedSetting(ComboBox combo) => SettingOf((combo.SelectedItem as ComboBoxItem)?.Tag);

    // ── Hotkey ────────────────────────────────────────────────────────────────

    private void ShowHotkey()
    {
        var s = _settings.Settings;
        TxtHotkey.Text = string.IsNullOrEmpty(s.HotkeyModifiers) ? s.HotkeyKey : $"{s.HotkeyModifiers}+{s.HotkeyKey}";
    }

    private void Hotkey_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled so the keys neither edit the box nor move focus.
        e.Handled = true;
        // With Alt held, WPF reports the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A modifier on its own waits for the key that completes the combination.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
            return;

        var mods = Keyboard.Modifiers;
        _settings.Settings.HotkeyModifiers = string.Join("+",
            ModifierNames.Where(m => mods.HasFlag(m.Modifier)).Select(m => m.Name));
        _settings.Settings.HotkeyKey = key.ToString();
        _settings.Save();
        ShowHotkey();
        RegisterHotkey();
    }

    private void HotkeyMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        _settings.Settings.HotkeyMode = SelectedSetting(CmbHotkeyMode);
        _settings.Save();
        RegisterHotkey();
    }

    /// <summary>
    /// Registers the saved combination and mode, parsed the same way App does at sign-in.
    /// </summary>
    private void RegisterHotkey()
    {
        var s = _settings.Settings;
        var mods = ModifierKeys.None;
        foreach (var name in s.HotkeyModifiers.Split('+', StringSplitOptions.RemoveEmptyEntries))
            mods |= ModifierNames.FirstOrDefault(m => m.Name == name.Trim()).Modifier;
        if (Enum.TryParse(s.HotkeyKey, out Key key))
            _hotkeys.SetHotKey(mods, key, s.HotkeyMode);
    }

    // ── Dictation ─────────────────────────────────────────────────────────────

    private void PasteMethod_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        _settings.Settings.PasteMethod = SelectedSetting(CmbPasteMethod);
        _settings.Save();
    }

    private void SourceLanguage_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        _settings.Settings.SourceLanguage = SelectedSetting(CmbSourceLanguage);
        _settings.Save();
    }

    private void Translate_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.Settings.TranslateMode = ChkTranslate.IsChecked == true;
        _settings.Save();
    }

    private void TargetLanguage_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        _settings.Settings.TargetLanguage = SelectedSetting(CmbTargetLanguage);
        _settings.Save();
    }

    // ── Appearance ────────────────────────────────────────────────────────────

    private void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        var theme = SelectedSetting(CmbTheme);
        _settings.Settings.Theme = theme;
        _settings.Save();
        ThemeManager.ApplyTheme(ThemeManager.ParseTheme(theme));
    }

    /// <summary>
    /// App sets the UI culture once at startup, so the new language shows from the next start.
    /// </summary>
    private void UILanguage_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        _settings.Settings.UILanguage = SelectedSetting(CmbUILanguage);
        _settings.Save();
    }

    // ── Account ───────────────────────────────────────────────────────────────

    /// <summary>
    /// SignOutAsync raises OnAuthLost, and App then closes this window and shows sign-in.
    /// </summary>
    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        await _auth.SignOutAsync();
    }

    // ── Updates ───────────────────────────────────────────────────────────────

    /// <summary>
    /// UpdateAvailable may be raised off the UI thread, so the label is updated through the
    /// Dispatcher.
    /// </summary>
    private void OnUpdateAvailable()
    {
        Dispatcher.BeginInvoke(new Action(ShowUpdate));
    }

    private void ShowUpdate()
    {
        var version = _updates.AvailableVersion;
        TxtUpdateVersion.Visibility = version == null ? Visibility.Collapsed : Visibility.Visible;
        TxtUpdateVersion.Text = version == null ? "" : string.Format(Lanvatro.Resources.Strings.Settings_UpdateAvailable, version);
    }

    private void Update_Click(object sender, RoutedEventArgs e)
    {
        _updates.TriggerUpdate();
    }
}
