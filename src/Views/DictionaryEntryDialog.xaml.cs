/*
 * Runs a modal dialog that adds or edits a dictionary word with an optional replacement. On save,
 * the trimmed word must be non-blank and must not be rejected by the caller's duplicate check. The
 * caller then reads WordText and ReplacementText once DialogResult is true.
 */
using System;
using System.Windows;
using Lanvatro.Resources;

namespace Lanvatro.Views;

public partial class DictionaryEntryDialog : Window
{
    private readonly Func<string, bool>? _isDuplicate;

    public string WordText { get; private set; } = "";
    public string? ReplacementText { get; private set; }

    public DictionaryEntryDialog(string? existingWord = null, string? existingReplacement = null, Func<string, bool>? isDuplicate = null)
    {
        InitializeComponent();
        TxtWord.Text = existingWord ?? "";
        TxtReplacement.Text = existingReplacement ?? "";
        _isDuplicate = isDuplicate;
        // Only a null existingWord gives the add title, so an empty string still opens in edit
        // mode.
        Title = existingWord == null ? Strings.DictionaryDialog_AddTitle : Strings.DictionaryDialog_EditTitle;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var word = TxtWord.Text.Trim();
        if (string.IsNullOrWhiteSpace(word))
        {
            MessageBox.Show(Strings.DictionaryDialog_ValidationError, Strings.DictionaryDialog_ValidationTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // If no callback is given, the duplicate check is skipped; comparing with true also covers
        // the null case.
        if (_isDuplicate?.Invoke(word) == true)
        {
            MessageBox.Show(Strings.DictionaryDialog_DuplicateError, Strings.DictionaryDialog_ValidationTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var replacement = TxtReplacement.Text.Trim();
        WordText = word;
        // A blank replacement is stored as null rather than as an empty string.
        ReplacementText = string.IsNullOrWhiteSpace(replacement) ? null : replacement;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
