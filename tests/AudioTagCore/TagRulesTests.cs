using System.Text;
using AudioTagCore.Models;
using AudioTagCore.Tags;
using TagLib;
using TagLib.Mpeg4;
using Xunit;

namespace LufsUnifier.Tests;

/// <summary>How fields map onto slots: slot rules, companion fields, release dates, INFO chunks and value lists.</summary>
public class TagRulesTests
{
    private const string Tone = "sine=frequency=440:duration=1";

    /// <summary>
    /// ID3v2's TRCK always holds number and total together; Xiph's TRACKNUMBER does only when the
    /// file already stores them so, and otherwise the total goes to its own field.
    /// </summary>
    [Theory]
    [InlineData("a.mp3", "3", "Id3v2:TRCK=3/13")]
    [InlineData("a.flac", "3/12", "Xiph:TRACKNUMBER=3/13")]
    [InlineData("a.flac", "3", "Xiph:TRACKNUMBER=3", "Xiph:TOTALTRACKS=13")]
    public void EditingOnlyTheTrackTotalKeepsTheNumber(string name, string track, params string[] expected)
    {
        using var audio = new TestAudio();
        var path = audio.Make(name, Tone, "-metadata", "track=" + track);
        var file = new AudioFile(path, readOnly: false);
        file.TrackTotal = "13";
        file.Save();

        var saved = new AudioFile(path);
        Assert.Equal(("3", "13"), (saved.TrackNumber, saved.TrackTotal));
        Assert.Equal(expected, TagAssert.Slots(saved, "TrackNumber", "TrackTotal"));
    }

    /// <summary>
    /// ID3v2.3 has no release-date frame, so the date goes to TXXX:RELEASEDATE with its year in TYER
    /// (which TagLib# reads back as TDRC); 2.4 uses TDRL. The date ffmpeg wrote is replaced either way.
    /// A FLAC without a date gets both RELEASETIME and the fallback DATE.
    /// </summary>
    [Theory]
    [InlineData("a.mp3", AudioFile.Id3Version.V23, "Id3v2:TXXX:RELEASEDATE=2021-03-07", "Id3v2:TDRC=2021")]
    [InlineData("a.mp3", AudioFile.Id3Version.V24, "Id3v2:TDRL=2021-03-07")]
    [InlineData("a.flac", AudioFile.Id3Version.V23, "Xiph:RELEASETIME=2021-03-07", "Xiph:DATE=2021-03-07")]
    public void ReleaseDateGoesToTheFormatsDateSlots(string name, int version, params string[] expected)
    {
        using var audio = new TestAudio();
        var path = name.EndsWith(".mp3") ? audio.Make(name, Tone, "-metadata", "date=2020") : audio.Make(name, Tone);
        var file = new AudioFile(path, readOnly: false);
        file.ReleaseDate = "2021-03-07";
        file.Save(version);

        var saved = new AudioFile(path);
        Assert.Equal("2021-03-07", saved.ReleaseDate);
        Assert.Equal(expected, TagAssert.Slots(saved, "ReleaseDate"));
        using var tagLib = TagLib.File.Create(path);
        if (tagLib.GetTag(TagTypes.Id3v2) is TagLib.Id3v2.Tag id3v2)
            Assert.Equal(version, id3v2.Version);
    }

    /// <summary>
    /// A WAV save leaves one LIST INFO chunk at the end, holding the edited text in UTF-8 and the INFO
    /// ids the catalogue does not name; a cleared field's id is gone.
    /// </summary>
    [Fact]
    public void WavSaveRewritesTheInfoChunk()
    {
        using var audio = new TestAudio();
        var path = audio.Make("a.wav", Tone, "-metadata", "title=T", "-metadata", "album=Al", "-metadata", "IENG=keep");
        var file = new AudioFile(path, readOnly: false);
        file.Title = "Tëst 日本";
        file.Album = "";
        file.Save();

        var bytes = System.IO.File.ReadAllBytes(path);
        var chunks = Chunks(bytes, 12, bytes.Length);
        var (id, start, end) = chunks[^1];
        Assert.Equal(["LIST", "INFO"], [id, Encoding.ASCII.GetString(bytes, start, 4)]);
        Assert.Single(chunks, chunk => chunk.Id == "LIST");
        var info = Chunks(bytes, start + 4, end)
            .ToDictionary(field => field.Id, field => Encoding.UTF8.GetString(bytes, field.Start, field.End - field.Start));
        Assert.Equal("Tëst 日本\0", info["INAM"]);
        Assert.Equal("keep\0", info["IENG"]);
        Assert.False(info.ContainsKey("IPRD"));

        var saved = new AudioFile(path);
        Assert.Contains("RiffInfo:INAM=Tëst 日本", TagAssert.Raw(saved));
        Assert.Equal("", saved.Album);
    }

    /// <summary>A numbered genre reads as its name; writing the genre leaves MP4's numbered gnre atom out.</summary>
    [Theory]
    [InlineData("a.mp3", "Id3v2:TCON=Jazz")]
    [InlineData("a.m4a", "Mp4:©gen=Jazz")]
    public void NumberedGenreReadsAsItsName(string name, string written)
    {
        using var audio = new TestAudio();
        string path;
        if (name.EndsWith(".mp3"))
        {
            path = audio.Make(name, Tone, "-metadata", "genre=(17)");
        }
        else
        {
            // ffmpeg writes ©gen only; gnre holds the genre index plus one.
            path = audio.Make(name, Tone);
            using var tagLib = TagLib.File.Create(path);
            ((AppleTag)tagLib.GetTag(TagTypes.Apple, true)).SetData("gnre", ByteVector.FromUShort(18), 0);
            tagLib.Save();
        }

        var file = new AudioFile(path, readOnly: false);
        Assert.Equal("Rock", file.Genre);
        file.Genre = "Jazz";
        file.Save();
        Assert.Equal([written], TagAssert.Slots(new AudioFile(path), "Genre"));
    }

    /// <summary>
    /// An edit reaches every container the file holds, while a field left as read is not rewritten,
    /// so an ID3v1 title that differs from the ID3v2 one stays.
    /// </summary>
    [Fact]
    public void OnlyEditedFieldsAreWritten()
    {
        using var audio = new TestAudio();
        var path = audio.Make("a.mp3", Tone, "-metadata", "title=T", "-write_id3v1", "1");
        using (var tagLib = TagLib.File.Create(path))
        {
            tagLib.GetTag(TagTypes.Id3v1).Title = "V1";
            tagLib.Save();
        }

        var file = new AudioFile(path, readOnly: false);
        file.Album = "Al";
        file.Save();

        Assert.Equal(["Id3v2:TIT2=T", "Id3v2:TALB=Al", "Id3v1:TITLE=V1", "Id3v1:ALBUM=Al"],
            TagAssert.Slots(new AudioFile(path), "Title", "Album"));
    }

    /// <summary>Unedited text gives the stored values back, even ones holding the separator.</summary>
    [Theory]
    [InlineData("Smith; Jones; Lee", new[] { "Smith; Jones", "Lee" }, new[] { "Smith; Jones", "Lee" })]
    [InlineData(" X ;Y; ", new[] { "Smith; Jones", "Lee" }, new[] { "X", "Y" })]
    [InlineData("  ", null, new string[0])]
    public void SplitKeepsUneditedValuesAndCutsEditedText(string text, string[]? stored, string[] expected)
        => Assert.Equal(expected, TagValueList.Split(text, stored));

    /// <summary>The chunks between two offsets of a RIFF file: id, data start, data end.</summary>
    private static List<(string Id, int Start, int End)> Chunks(byte[] bytes, int from, int to)
    {
        var chunks = new List<(string, int, int)>();
        for (var at = from; at + 8 <= to;)
        {
            var size = BitConverter.ToInt32(bytes, at + 4);
            chunks.Add((Encoding.ASCII.GetString(bytes, at, 4), at + 8, at + 8 + size));
            at += 8 + size + (size & 1);
        }
        return chunks;
    }
}
