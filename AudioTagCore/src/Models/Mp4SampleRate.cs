using System.Buffers.Binary;
using System.IO;

namespace AudioTagCore.Models;

/// <summary>
/// Reads an MP4 file's audio sample rate from its sound track, for rates TagLib# does not
/// report.
/// </summary>
public static class Mp4SampleRate
{
    /// <summary>
    /// The rate in Hz of the first sound track, or 0 when none is found or the file cannot be
    /// read.
    /// </summary>
    /// <remarks>
    /// An ALAC configuration box gives the full 32-bit rate. Otherwise the sample entry's 16.16
    /// rate is used, and when that is 0 (rates above 65535 Hz), the media timescale.
    /// </remarks>
    public static int Read(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (Mp4Boxes.Find(fs, "moov", 0, fs.Length) is not { } moov)
                return 0;

            long pos = moov.ContentStart;
            while (Mp4Boxes.Find(fs, "trak", pos, moov.ContentEnd) is { } trak)
            {
                pos = trak.ContentEnd;
                if (Mp4Boxes.Find(fs, "mdia", trak.ContentStart, trak.ContentEnd) is not { } mdia
                    || Mp4Boxes.Find(fs, "hdlr", mdia.ContentStart, mdia.ContentEnd) is not { } hdlr)
                    continue;
                // The handler type follows the version, flags and a reserved 32-bit field.
                if (!ReadBytes(fs, hdlr.ContentStart + 8, 4).AsSpan().SequenceEqual("soun"u8))
                    continue;
                return SampleEntryRate(fs, mdia) is > 0 and var rate ? rate : MediaTimescale(fs, mdia);
            }
            return 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>The rate from the first entry of mdia/minf/stbl/stsd, or 0.</summary>
    private static int SampleEntryRate(Stream fs, Mp4Box mdia)
    {
        if (Mp4Boxes.Find(fs, "minf", mdia.ContentStart, mdia.ContentEnd) is not { } minf
            || Mp4Boxes.Find(fs, "stbl", minf.ContentStart, minf.ContentEnd) is not { } stbl
            || Mp4Boxes.Find(fs, "stsd", stbl.ContentStart, stbl.ContentEnd) is not { } stsd)
            return 0;

        // stsd holds version, flags and an entry count before its first entry. An audio entry's
        // fixed fields take 28 bytes after its header, with the 16.16 rate in the last four.
        long entryStart = stsd.ContentStart + 8;
        long contentStart = entryStart + 8;
        long contentEnd = entryStart + Mp4Boxes.ReadUInt32(ReadBytes(fs, entryStart, 4));
        if (contentEnd > stsd.ContentEnd || contentEnd - contentStart < 28)
            return 0;

        // ALAC: version and flags, then 20 bytes of its configuration before the 32-bit rate.
        if (Mp4Boxes.Find(fs, "alac", contentStart + 28, contentEnd) is { } alac
            && alac.ContentEnd - alac.ContentStart >= 28)
            return (int)Mp4Boxes.ReadUInt32(ReadBytes(fs, alac.ContentStart + 24, 4));

        return BinaryPrimitives.ReadUInt16BigEndian(ReadBytes(fs, contentStart + 24, 2));
    }

    /// <summary>The timescale of mdia/mdhd, which is usually the sample rate for sound, or 0.</summary>
    private static int MediaTimescale(Stream fs, Mp4Box mdia)
    {
        if (Mp4Boxes.Find(fs, "mdhd", mdia.ContentStart, mdia.ContentEnd) is not { } mdhd)
            return 0;
        // Version 1 has 64-bit creation and modification times before the timescale, version 0
        // 32-bit ones.
        bool version1 = ReadBytes(fs, mdhd.ContentStart, 1)[0] == 1;
        return (int)Mp4Boxes.ReadUInt32(ReadBytes(fs, mdhd.ContentStart + (version1 ? 20 : 12), 4));
    }

    private static byte[] ReadBytes(Stream fs, long position, int count)
    {
        var bytes = new byte[count];
        fs.Position = position;
        fs.ReadExactly(bytes);
        return bytes;
    }
}
