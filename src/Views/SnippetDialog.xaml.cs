using System.Windows;
using Lanvatro.Resources;

namespace Lanvatro.Views;

public partial class SnippetDialog : Window
{
    public string SnippetName { get; private set; } = "";
    public string SnippetContent { get; private set; } = "";
    public bool LocalOnly { get; private set; }

    public SnippetDialog(string? existingName = null, string? existingContent = null, bool wasLocalOnly = false)
    {
        InitializeComponent();
        TxtName.Text = existingName ?? "";
        TxtContent.Text = existingContent ?? "";
        ChkLocalOnly.IsChecked = wasLocalOnly;
        // A null existing name means a new snippet; any non-null value, even empty, counts as
        // editing.
        Title = existingName == null ? Strings.SnippetDialog_AddTitle : Strings.SnippetDialog_EditTitle;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The name is trimmed; the content is kept exactly as typed, since it is inserted verbatim,
        // and only has to contain something other than whitespace.
        var name = TxtName.Text.Trim();
        var content = TxtContent.Text;
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(content))
        {
            MessageBox.Show(Strings.SnippetDialog_ValidationError, Strings.SnippetDialog_ValidationTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SnippetName = name;
        SnippetContent = content;
        LocalOnly = ChkLocalOnly.IsChecked == true;
        // Setting DialogResult closes the dialog; on a failed check it stays open for correction.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
