using System.Buffers.Binary;
using System.IO;

namespace AudioTagCore.Models;

/// <summary>
/// Finds where a file's audio data starts, so a save can tell whether writing tags moved it.
/// </summary>
public static class AudioDataStart
{
    /// <summary>
    /// The offset of the first audio byte for .wav, .flac, .mp3, .m4a and .dsf, or null when the
    /// layout is not recognized.
    /// </summary>
    public static long? Find(Stream stream, string extension) => extension switch
    {
        ".wav" => WavData(stream),
        ".flac" => FlacMetadataEnd(stream),
        ".mp3" => Id3v2End(stream),
        ".m4a" => Mp4Boxes.Find(stream, "mdat", 0, stream.Length)?.ContentStart,
        ".dsf" => DsfData(stream),
        _ => null
    };

    /// <summary>
    /// The offset just past the last FLAC metadata block, or null when the stream does not start
    /// with "fLaC" or a block runs past its end.
    /// </summary>
    public static long? FlacMetadataEnd(Stream stream)
    {
        Span<byte> header = stackalloc byte[4];
        stream.Position = 0;
        if (stream.ReadAtLeast(header, 4, false) < 4 || !header.SequenceEqual("fLaC"u8))
            return null;

        // Each block header is a last-block flag and a 7-bit type, then a 24-bit length.
        long pos = 4;
        while (true)
        {
            stream.Position = pos;
            if (stream.ReadAtLeast(header, 4, false) < 4)
                return null;
            pos += 4 + (header[1] << 16 | header[2] << 8 | header[3]);
            if (pos > stream.Length)
                return null;
            if ((header[0] & 0x80) != 0)
                return pos;
        }
    }

    /// <summary>
    /// The offset just past a leading ID3v2 tag (with its footer, if any), 0 when the stream
    /// starts with none, or null when the tag runs past the end.
    /// </summary>
    public static long? Id3v2End(Stream stream)
    {
        Span<byte> header = stackalloc byte[10];
        stream.Position = 0;
        if (stream.ReadAtLeast(header, 10, false) < 10 || !header.StartsWith("ID3"u8))
            return 0;

        // The size is four 7-bit bytes and excludes the 10-byte header; flag 0x10 adds a footer.
        long end = 10 + (header[6] << 21 | header[7] << 14 | header[8] << 7 | header[9]);
        if ((header[5] & 0x10) != 0)
            end += 10;
        return end <= stream.Length ? end : null;
    }

    /// <summary>The start of the data chunk's contents in a RIFF WAVE stream.</summary>
    private static long? WavData(Stream stream)
    {
        Span<byte> header = stackalloc byte[12];
        stream.Position = 0;
        if (stream.ReadAtLeast(header, 12, false) < 12
            || !header.StartsWith("RIFF"u8) || !header[8..12].SequenceEqual("WAVE"u8))
            return null;

        // Chunks follow the 12-byte header; an odd size is followed by a pad byte.
        long pos = 12;
        while (pos + 8 <= stream.Length)
        {
            stream.Position = pos;
            stream.ReadExactly(header[..8]);
            if (header[..4].SequenceEqual("data"u8))
                return pos + 8;
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(header[4..8]);
            pos += 8L + size + (size & 1);
        }
        return null;
    }

    /// <summary>The start of the data chunk's contents in a DSF stream.</summary>
    private static long? DsfData(Stream stream)
    {
        Span<byte> header = stackalloc byte[12];
        stream.Position = 0;
        if (stream.ReadAtLeast(header, 4, false) < 4 || !header[..4].SequenceEqual("DSD "u8))
            return null;

        // Chunks have a four-character id and a 64-bit size that counts their 12-byte header;
        // the DSD chunk itself is 28 bytes.
        long pos = 28;
        while (pos + 12 <= stream.Length)
        {
            stream.Position = pos;
            stream.ReadExactly(header);
            if (header[..4].SequenceEqual("data"u8))
                return pos + 12;
            long size = BinaryPrimitives.ReadInt64LittleEndian(header[4..12]);
            if (size < 12)
                return null;
            pos += size;
        }
        return null;
    }
}
