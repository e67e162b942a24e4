using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace AudioTagCore.Models;

/// <summary>
/// Where one MP4 box lies in its file: the offset of its four-character type, and the range of
/// its contents after the header.
/// </summary>
public readonly record struct Mp4Box(long TypePosition, long ContentStart, long ContentEnd);

/// <summary>Big-endian integers and box lookup for MP4 files.</summary>
public static class Mp4Boxes
{
    public static uint ReadUInt32(ReadOnlySpan<byte> bytes) => BinaryPrimitives.ReadUInt32BigEndian(bytes);

    public static void WriteUInt32(Stream stream, uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        stream.Write(bytes);
    }

    /// <summary>
    /// The first box of the given type among the boxes from <paramref name="start"/> to
    /// <paramref name="end"/>, or null when there is none or the walk meets a malformed box.
    /// </summary>
    /// <remarks>
    /// Size 1 means a 64-bit size follows the type; size 0 means the box runs to
    /// <paramref name="end"/>.
    /// </remarks>
    public static Mp4Box? Find(Stream stream, string type, long start, long end)
    {
        Span<byte> header = stackalloc byte[16];
        long pos = start;
        while (pos + 8 <= end)
        {
            stream.Position = pos;
            stream.ReadExactly(header[..8]);
            long size = ReadUInt32(header);
            long contentStart = pos + 8;
            if (size == 1)
            {
                if (contentStart + 8 > end)
                    return null;
                stream.ReadExactly(header[8..16]);
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(header[8..16]);
                contentStart += 8;
            }
            else if (size == 0)
            {
                size = end - pos;
            }

            long boxEnd = pos + size;
            if (boxEnd < contentStart || boxEnd > end)
                return null;
            if (Encoding.ASCII.GetString(header[4..8]) == type)
                return new Mp4Box(pos + 4, contentStart, boxEnd);
            pos = boxEnd;
        }
        return null;
    }
}
