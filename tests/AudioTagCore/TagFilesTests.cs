using AudioTagCore.Models;
using AudioTagCore.Tags;
using TagLib;
using Xunit;

namespace LufsUnifier.Tests;

/// <summary>Reading tags and audio properties from real files, and saving edited tags into them.</summary>
public class TagFilesTests
{
    private const string Tone = "sine=frequency=440:duration=1";

    private static readonly string[] Tagged =
    [
        "-metadata", "title=T", "-metadata", "artist=A", "-metadata", "album=Al", "-metadata", "track=3/12",
        "-metadata", "disc=1/2", "-metadata", "genre=Rock", "-metadata", "date=2021-03-07", "-metadata", "compilation=1",
    ];

    /// <summary>
    /// ffmpeg puts a WAV's tags in LIST INFO, whose IPRT holds the track as written, and writes an MP3's
    /// compilation flag as TXXX:TCMP, which is not the catalogue's TCMP.
    /// </summary>
    [Theory]
    [InlineData("a.wav", "PCM", 16, "3/12", "", "", false)]
    [InlineData("a.flac", "FLAC", 16, "3", "12", "1", true)]
    [InlineData("a.mp3", "MP3 ", 0, "3", "12", "1", false)]
    [InlineData("a.m4a", "AAC", 16, "3", "12", "1", true)]
    public void ReadsTagsAndAudioProperties(string name, string codec, int bits,
        string trackNumber, string trackTotal, string discNumber, bool compilation)
    {
        using var audio = new TestAudio();
        var file = new AudioFile(audio.Make(name, Tone, Tagged));

        Assert.Equal(
            ("T", "A", "Al", trackNumber, trackTotal, discNumber, "Rock", "2021-03-07", compilation),
            (file.Title, file.Artist, file.Album, file.TrackNumber, file.TrackTotal, file.DiscNumber,
                file.Genre, file.ReleaseDate, file.IsCompilation));

        file.EnsurePropertiesLoaded();
        Assert.Equal(44100, file.SampleRateHz);
        Assert.Equal(bits, file.BitsPerSample);
        Assert.StartsWith(codec, file.Codec);
        Assert.True(file.DurationSeconds > 0);
    }

    /// <summary>
    /// Edits come back after a save, in the native container (and, for a WAV, in a fresh INFO chunk
    /// beside a new ID3v2.3 tag), several values in one slot; a cleared field is gone; a field the
    /// catalogue does not know is kept; no container the file lacked appears but the native one.
    /// </summary>
    [Theory]
    [InlineData("a.wav", "IENG", "RiffInfo:IENG", "TRCK", TagTypes.Id3v2 | TagTypes.RiffInfo, "Id3v2:TIT2", "RiffInfo:INAM")]
    [InlineData("a.flac", "MYFIELD", "Xiph:MYFIELD", "TRACKNUMBER", TagTypes.Xiph | TagTypes.FlacMetadata, "Xiph:TITLE")]
    [InlineData("a.mp3", "MYFIELD", "Id3v2:TXXX:MYFIELD", "TRCK", TagTypes.Id3v2, "Id3v2:TIT2")]
    [InlineData("a.m4a", "show", "Mp4:tvsh", "trkn", TagTypes.Apple, "Mp4:©nam")]
    public void SavedEditsReadBackFromTheFormatsOwnSlots(string name, string unknownKey, string unknownSlot,
        string trackSlot, TagTypes onDisk, params string[] titleSlots)
    {
        using var audio = new TestAudio();
        var path = audio.Make(name, Tone, [.. Tagged, "-metadata", unknownKey + "=keep"]);
        var file = new AudioFile(path, readOnly: false);
        file.Title = "New title";
        file.TrackNumber = "5";
        file.TrackTotal = "9";
        file.DiscNumber = "2";
        file.Album = "";
        file.IsCompilation = true;
        file.SetValue("CatalogNumber", "C1; C2");
        file.Save();

        var saved = new AudioFile(path);
        Assert.Equal(("New title", "A", "", "5", "9", "2", true),
            (saved.Title, saved.Artist, saved.Album, saved.TrackNumber, saved.TrackTotal, saved.DiscNumber, saved.IsCompilation));
        var total = saved.Tags.Value("TrackTotal")!;
        Assert.Equal((TagFormats.Native(saved.Extension), trackSlot), (total.Format, total.Name));
        Assert.Equal(titleSlots, TagAssert.Slots(saved, "Title").Select(slot => slot.Split('=')[0]));
        Assert.Contains(unknownSlot + "=keep", TagAssert.Raw(saved));
        Assert.Single(TagAssert.Slots(saved, "CatalogNumber"), slot => slot.EndsWith("=C1; C2"));

        using var tagLib = TagLib.File.Create(path);
        Assert.Equal(onDisk, tagLib.TagTypesOnDisk);
        if (tagLib.GetTag(TagTypes.Id3v2) is TagLib.Id3v2.Tag id3v2)
            Assert.Equal(AudioFile.Id3Version.V23, id3v2.Version);
    }
}

/// <summary>Raw tag fields as "Format:Name=value; value" lines, for comparing with expectations.</summary>
internal static class TagAssert
{
    public static IEnumerable<string> Raw(AudioFile file) => Lines(file.Tags.RawFields);

    /// <summary>The raw fields stored in any slot of the given catalogue fields.</summary>
    public static IEnumerable<string> Slots(AudioFile file, params string[] fieldIds)
        => Lines(file.Tags.RawFields.Where(raw => fieldIds.Any(id => TagFieldCatalog.SlotsFor(id, raw.Format)
            .Any(slot => slot.Name.Equals(raw.Name, StringComparison.OrdinalIgnoreCase)))));

    private static IEnumerable<string> Lines(IEnumerable<RawTagField> fields)
        => fields.Select(raw => $"{TagSlotNames.Qualified(raw.Format, raw.Name)}={TagValueList.Join(raw.Values)}");
}
