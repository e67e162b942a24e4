using TagLib;

namespace AudioTagCore.Models;

/// <summary>An undo snapshot of one file: its field values and deep-copied pictures.</summary>
public sealed class TagState
{
    public string FilePath { get; init; } = "";
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>();
    public IPicture[] Pictures { get; init; } = [];
}
