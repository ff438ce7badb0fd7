using Lanvatro.Helpers;

namespace Lanvatro.ViewModels;

/// <summary>
/// One snippet row; the content of a local-only snippet stays hidden until IsRevealed.
/// </summary>
public class SnippetRowViewModel(string EntryId, string Name, string Content, bool LocalOnly) : ViewModelBase
{
    public string EntryId { get; } = EntryId;
    public string Name { get; } = Name;
    public string Content { get; } = Content;
    public bool LocalOnly { get; } = LocalOnly;

    private bool _isRevealed;
    public bool IsRevealed { get => _isRevealed; set => SetProperty(ref _isRevealed, value); }
}
