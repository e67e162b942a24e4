namespace AudioTagCore.Models;

/// <summary>MIME types and file extensions of the cover-art image formats.</summary>
public static class ImageFormats
{
    /// <summary>The MIME type from the image's leading bytes, or null for an unknown format.</summary>
    public static string? DetectFromMagic(byte[] data)
    {
        ReadOnlySpan<byte> d = data;
        if (d is [0xFF, 0xD8, 0xFF, ..])
            return "image/jpeg";
        if (d is [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, ..])
            return "image/png";
        if (d.StartsWith("GIF8"u8))
            return "image/gif";
        if (d.StartsWith("BM"u8))
            return "image/bmp";
        // WebP is a RIFF container whose form type, at offset 8, is "WEBP".
        if (d.StartsWith("RIFF"u8) && d.Length >= 12 && d[8..12].SequenceEqual("WEBP"u8))
            return "image/webp";
        return null;
    }

    /// <summary>For example, ".png" gives "image/png"; anything unknown is taken as JPEG.</summary>
    public static string MimeTypeForExtension(string extension) => extension switch
    {
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        _ => "image/jpeg"
    };

    /// <summary>For example, "image/png" gives ".png"; anything unknown gives ".jpg".</summary>
    public static string ExtensionFor(string mimeType) => mimeType switch
    {
        "image/png" => ".png",
        "image/gif" => ".gif",
        "image/bmp" => ".bmp",
        "image/webp" => ".webp",
        _ => ".jpg"
    };
}
