namespace AudioTagCore.Tags;

/// <summary>
/// A tag container a file can carry. The names are shown to the user as they are, e.g. "Id3v2 + Id3v1".
/// </summary>
public enum TagFormat
{
    Id3v2,
    Xiph,
    Mp4,
    Id3v1,
    Ape,
    RiffInfo,
}
