using TagLib;
using TLTagTypes = TagLib.TagTypes;

namespace AudioTagCore.Tags;

/// <summary>Which tag containers each audio format carries.</summary>
public static class TagFormats
{
    /// <summary>The tag a player and most tools show for the file, if it has one.</summary>
    public static TagFormat? Native(string extension)
    {
        // The list puts the native tag first, so its head is the answer; unknown extensions give
        // an empty list and so null.
        var containers = Containers(extension);
        return containers.Count > 0 ? containers[0] : null;
    }

    /// <summary>
    /// Every tag container an audio format can carry, native tag first. Readers
    /// search these in order. Other formats simply have nothing here.
    /// </summary>
    public static IReadOnlyList<TagFormat> Containers(string extension) => extension switch
    {
        ".flac" => [TagFormat.Xiph, TagFormat.Id3v2, TagFormat.Id3v1],
        ".mp3" => [TagFormat.Id3v2, TagFormat.Ape, TagFormat.Id3v1],
        ".wav" => [TagFormat.Id3v2, TagFormat.RiffInfo],
        ".dsf" => [TagFormat.Id3v2],
        ".m4a" => [TagFormat.Mp4],
        _ => Array.Empty<TagFormat>()
    };

    /// <summary>
    /// Maps a container onto TagLib's flag; MP4 is Apple there. An unmapped value gives None, which
    /// Holds then never reports as present.
    /// </summary>
    public static TLTagTypes ToTagTypes(this TagFormat format) => format switch
    {
        TagFormat.Id3v2 => TLTagTypes.Id3v2,
        TagFormat.Xiph => TLTagTypes.Xiph,
        TagFormat.Mp4 => TLTagTypes.Apple,
        TagFormat.Id3v1 => TLTagTypes.Id3v1,
        TagFormat.Ape => TLTagTypes.Ape,
        TagFormat.RiffInfo => TLTagTypes.RiffInfo,
        _ => TLTagTypes.None
    };

    /// <summary>
    /// Tests the tags actually on disk, not those TagLib would create, so absent containers are not
    /// read as empty.
    /// </summary>
    public static bool Holds(this TagLib.File file, TagFormat container)
        => (file.TagTypesOnDisk & container.ToTagTypes()) != 0;
}
