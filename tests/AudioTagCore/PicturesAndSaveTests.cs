/*
 * Exercises AudioFile's cover art, undo snapshots, load errors and saves that must move the audio,
 * on small files that TestAudio creates in its own folder. Each write opens an AudioFile with
 * readOnly: false, edits it, calls Save and Dispose, and then a fresh AudioFile reads back what
 * reached disk. Audio integrity is judged by an ffmpeg MD5 of the decoded audio, taken before and
 * after a save. Two helpers work on MP4 boxes directly through Mp4Boxes: one plants an Xtra atom
 * in moov/udta, and one finds which box sits in a given place after the save.
 */
using System.Text;
using AudioTagCore.Models;
using Xunit;

namespace LufsUnifier.Tests;

/// <summary>Cover art, undo snapshots, load errors and saves that move the audio, through AudioFile.</summary>
public sealed class PicturesAndSaveTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of this class for each test, so each test gets its own folder,
    /// released in Dispose.
    /// </summary>
    private readonly TestAudio _audio = new();

    public void Dispose() => _audio.Dispose();

    /// <summary>
    /// One second of a 440 Hz tone; the extra arguments pass straight to ffmpeg, for example a
    /// codec or sample rate.
    /// </summary>
    private string MakeAudio(string name, params string[] args) =>
        _audio.Make(name, "sine=frequency=440:duration=1", args);

    /// <summary>
    /// Only ".m4a" gets an explicit AAC encoder; for other extensions no codec option is added, so
    /// ffmpeg's default for the container applies.
    /// </summary>
    private static string[] CodecFor(string name) =>
        Path.GetExtension(name) == ".m4a" ? ["-c:a", "aac"] : [];

    /// <summary>
    /// A single video frame ("-frames:v 1"), written as an image whose format follows the
    /// extension, so "cover.png" and "cover.jpg" give the PNG and JPEG that the MIME assertions
    /// expect.
    /// </summary>
    private string MakeImage(string name, string source = "color=red:s=16x16") =>
        _audio.Make(name, source, "-frames:v", "1");

    /// <summary>The decoded audio's MD5, which stays the same as long as the audio data is intact.</summary>
    private static string AudioMd5(string path) =>
        TestAudio.Run("ffmpeg", ["-v", "error", "-xerror", "-i", path, "-map", "0:a", "-f", "md5", "-"]).Trim();

    /// <summary>
    /// One row per container: add a picture, read it back, copy the picture list to a second file
    /// of the same format, then remove it from the first.
    /// </summary>
    [Theory]
    [InlineData("a.flac", "cover.png", "image/png")]
    [InlineData("a.mp3", "cover.jpg", "image/jpeg")]
    [InlineData("a.m4a", "cover.png", "image/png")]
    public void CoverArtIsAddedCopiedAndRemoved(string name, string imageName, string mime)
    {
        var path = MakeAudio(name, CodecFor(name));
        var other = MakeAudio("b" + Path.GetExtension(name), CodecFor(name));
        var image = MakeImage(imageName);
        // The image file's own bytes are the reference, so every read back must return them
        // unchanged, not a re-encoded picture.
        var bytes = File.ReadAllBytes(image);

        var file = new AudioFile(path, readOnly: false);
        Assert.True(file.AddCoverArt(image));
        // Save and Dispose come before the reopen so that the next AudioFile reads what was
        // written to disk.
        file.Save();
        file.Dispose();

        var reopened = new AudioFile(path);
        Assert.Equal(bytes, reopened.GetCoverArtData());
        var pictures = reopened.GetPictures();
        Assert.Equal(mime, Assert.Single(pictures).MimeType);
        reopened.Dispose();

        // The picture list read from the first file is written into the second, and the second
        // must then hold the same bytes.
        var target = new AudioFile(other, readOnly: false);
        target.SetPictures(pictures);
        target.Save();
        target.Dispose();
        var copied = new AudioFile(other);
        Assert.Equal(bytes, copied.GetCoverArtData());
        copied.Dispose();

        var removing = new AudioFile(path, readOnly: false);
        removing.RemoveCoverArt();
        removing.Save();
        removing.Dispose();
        var cleared = new AudioFile(path);
        // After removal, both views must be empty: no cover data (null) and no picture entries.
        Assert.Null(cleared.GetCoverArtData());
        Assert.Empty(cleared.GetPictures());
        cleared.Dispose();
    }

    /// <summary>
    /// Nothing is saved here: the snapshot and restore work on the open file's in-memory values.
    /// The state is taken after "Before" and a PNG are set; then the title changes and a JPEG is
    /// added, and the restore must bring back the title and exactly one PNG picture.
    /// </summary>
    [Fact]
    public void RestoreStateBringsBackValuesAndPictures()
    {
        var path = MakeAudio("undo.flac");
        var png = File.ReadAllBytes(MakeImage("before.png"));
        var file = new AudioFile(path, readOnly: false);
        file.Title = "Before";
        file.SetCoverArtData(png);
        var state = file.CaptureState();

        file.Title = "After";
        Assert.True(file.AddCoverArt(MakeImage("after.jpg")));
        file.RestoreState(state);

        Assert.Equal("Before", file.Title);
        Assert.Equal(png, file.GetCoverArtData());
        Assert.Equal("image/png", Assert.Single(file.GetPictures()).MimeType);
        file.Dispose();
    }

    /// <summary>
    /// Two ways to fail loading: a path with no file, and a 5000-byte file of 'x' named ".m4a".
    /// </summary>
    [Theory]
    [InlineData("missing.flac", false)]
    [InlineData("damaged.m4a", true)]
    public void UnreadableFileGivesLoadError(string name, bool exists)
    {
        var path = _audio.PathOf(name);
        if (exists)
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(new string('x', 5000)));

        var error = Assert.ThrowsAny<Exception>(() => new AudioFile(path));
        // The message must start with "Failed to load" followed by the bare file name, not the
        // full path.
        Assert.StartsWith($"Failed to load {name}", error.Message);
    }

    /// <summary>
    /// The picture added is far larger than the room left in the file, so the save has to move the
    /// audio data. The decoded MD5 must not change and the tags must read back.
    /// </summary>
    [Theory]
    [InlineData("big.mp3")]
    [InlineData("big.flac")]
    public void SaveThatMovesAudioKeepsItIntact(string name)
    {
        var path = MakeAudio(name);
        // Noise compresses badly, so this picture is far larger than any padding ffmpeg leaves.
        var image = MakeImage("noise.png", "nullsrc=s=200x200,geq=r=random(1)*255:g=random(2)*255:b=random(3)*255");
        var bytes = File.ReadAllBytes(image);
        // This guard keeps the test meaningful: below 20 000 bytes the picture might fit the
        // existing padding.
        Assert.True(bytes.Length > 20_000);
        var md5 = AudioMd5(path);

        var file = new AudioFile(path, readOnly: false);
        file.Title = "Moved";
        Assert.True(file.AddCoverArt(image));
        file.Save();
        file.Dispose();

        Assert.Equal(md5, AudioMd5(path));
        var reopened = new AudioFile(path);
        Assert.Equal("Moved", reopened.Title);
        Assert.Equal(bytes, reopened.GetCoverArtData());
        reopened.Dispose();
        // The sorted listing must hold only the audio file and the image, so no temporary file
        // from the save may remain. For example "big.mp3" sorts before "noise.png".
        Assert.Equal([path, image], Directory.GetFiles(_audio.Dir).Order());
    }

    /// <summary>
    /// ALAC at 96000 Hz: SampleRateHz must report the value held in the ALAC configuration.
    /// </summary>
    [Fact]
    public void M4aSampleRateComesFromTheFileWhenTagLibGivesNone()
    {
        // 96 kHz does not fit the sample entry's 16-bit rate field, so only the ALAC
        // configuration holds it.
        var path = MakeAudio("hires.m4a", "-ar", "96000", "-c:a", "alac");
        var file = new AudioFile(path, readOnly: false);
        Assert.Equal(96000, file.SampleRateHz);
        file.Dispose();
    }

    [Fact]
    public void XtraAtomTagLibDamagesIsNeutralizedOnSave()
    {
        var path = MakeAudio("xtra.m4a", "-c:a", "aac");
        // An intact Xtra atom (one 12-byte entry) followed by free space. TagLib# re-reads the
        // atom's body from the wrong offset, here the zeros, and writes back a broken entry.
        InsertIntoUdta(path, [0, 0, 0, 20, .. "Xtra"u8, 0, 0, 0, 12, 0, 0, 0, 0, 1, 2, 3, 4,
            0, 0, 0, 40, .. "free"u8, .. new byte[32]]);
        // The planted data is 60 bytes: an Xtra box of 8 header bytes plus one 12-byte entry (size
        // 20), then a free box of 8 header bytes plus 32 zeros (size 40). The MD5 is taken after
        // planting, so it covers the file that is about to be saved.
        var md5 = AudioMd5(path);

        var file = new AudioFile(path, readOnly: false);
        file.Title = "Xtra";
        file.Save();
        file.Dispose();

        // The 20-byte child of udta must now be a free box. The Xtra atom's bytes are kept as
        // padding with their size unchanged, so nothing after them shifts and the audio hash still
        // matches.
        Assert.Equal("free", UdtaChildType(path, 20));
        Assert.Equal(md5, AudioMd5(path));
        var reopened = new AudioFile(path);
        Assert.Equal("Xtra", reopened.Title);
        reopened.Dispose();
    }

    /// <summary>
    /// Appends a box to the end of moov/udta, growing both sizes. ffmpeg writes moov after mdat
    /// and udta last in moov, so no chunk offset moves.
    /// </summary>
    private static void InsertIntoUdta(string path, byte[] box)
    {
        // A List so that the box can be inserted in the middle; the sizes are then patched in the
        // array copy.
        var data = File.ReadAllBytes(path).ToList();
        var (moov, udta) = MoovAndUdta(data.ToArray());
        // Preconditions: moov ends the file and udta ends moov, so the new box goes at the very
        // end and only these two size fields need to grow.
        Assert.Equal(data.Count, moov.ContentEnd);
        Assert.Equal(moov.ContentEnd, udta.ContentEnd);
        data.InsertRange((int)udta.ContentEnd, box);
        var bytes = data.ToArray();
        // TypePosition - 4 is each box's 4-byte size field, which comes just before its type. Each
        // size grows by the box length, for example by 60 in the Xtra test.
        foreach (var header in new[] { moov.TypePosition - 4, udta.TypePosition - 4 })
        {
            uint size = Mp4Boxes.ReadUInt32(bytes.AsSpan((int)header)) + (uint)box.Length;
            // The new size is written back most significant byte first, matching MP4's big-endian
            // sizes.
            bytes[header] = (byte)(size >> 24);
            bytes[header + 1] = (byte)(size >> 16);
            bytes[header + 2] = (byte)(size >> 8);
            bytes[header + 3] = (byte)size;
        }
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>The type of the udta child of the given size, which the test inserted.</summary>
    private static string UdtaChildType(string path, int size)
    {
        var bytes = File.ReadAllBytes(path);
        var (_, udta) = MoovAndUdta(bytes);
        // Steps from child to child by each box's own size field, from udta's content start to its
        // end. If no child has the wanted size, the result is "".
        for (long pos = udta.ContentStart; pos < udta.ContentEnd; pos += Mp4Boxes.ReadUInt32(bytes.AsSpan((int)pos)))
        {
            if (Mp4Boxes.ReadUInt32(bytes.AsSpan((int)pos)) == size)
                return Encoding.ASCII.GetString(bytes, (int)pos + 4, 4);
        }
        return "";
    }

    private static (Mp4Box Moov, Mp4Box Udta) MoovAndUdta(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        // Find returns a nullable box; the "!" requires that it is present. udta is searched only
        // inside moov's content range.
        var moov = Mp4Boxes.Find(stream, "moov", 0, stream.Length)!.Value;
        var udta = Mp4Boxes.Find(stream, "udta", moov.ContentStart, moov.ContentEnd)!.Value;
        return (moov, udta);
    }
}
