/*
 * Swaps the application's light or dark resource dictionary at run time, and resolves the System
 * choice from the Windows personalization setting. ParseTheme turns a stored string into a theme,
 * which ApplyTheme then loads.
 */
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace Lanvatro.Services;

public static class ThemeManager
{
    public enum AppTheme { Dark, Light, System }

    private const string ThemeUriFragment = "Theme.xaml";

    public static void ApplyTheme(AppTheme theme)
    {
        AppTheme resolved = theme == AppTheme.System ? GetSystemTheme() : theme;

        var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
        // Both theme file paths contain Theme.xaml, so this finds whichever one is loaded.
        // Dictionaries with no Source are skipped, and only the first match is removed.
        var existing = mergedDictionaries.FirstOrDefault(
            d => d.Source?.OriginalString.Contains(ThemeUriFragment) == true);
        if (existing is not null)
            mergedDictionaries.Remove(existing);

        var uri = resolved == AppTheme.Light
            ? "Themes/LightTheme.xaml"
            : "Themes/DarkTheme.xaml";

        mergedDictionaries.Add(new ResourceDictionary { Source = new Uri(uri, UriKind.Relative) });
    }

    /// <summary>
    /// Case-insensitive; null, empty or unrecognized values fall back to System.
    /// </summary>
    public static AppTheme ParseTheme(string? value) => value?.ToLowerInvariant() switch
    {
        "dark" => AppTheme.Dark,
        "light" => AppTheme.Light,
        _ => AppTheme.System
    };

    private static AppTheme GetSystemTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var value = key?.GetValue("AppsUseLightTheme");
            // A value of 1 means apps use the light theme. A missing key, a missing value, a
            // non-integer value or a registry error all give Dark.
            return value is int i && i == 1 ? AppTheme.Light : AppTheme.Dark;
        }
        catch
        {
            return AppTheme.Dark;
        }
    }
}
