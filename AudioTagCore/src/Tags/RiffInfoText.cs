using System.Text;
using TagLib;
using TagLib.Riff;

namespace AudioTagCore.Tags;

/// <summary>
/// The text of RIFF INFO values: UTF-8, which is TagLib#'s reading default, what ffmpeg writes and
/// what AudioFile's INFO chunk holds.
/// </summary>
public static class RiffInfoText
{
    /// <summary>The values stored under an INFO id; empty when the tag lacks it.</summary>
    public static IReadOnlyList<string> Read(InfoTag info, string id)
        => info.GetValuesAsStrings(ByteVector.FromString(id, StringType.Latin1));

    /// <summary>The bytes of a value, without the NUL terminator the chunk writer adds.</summary>
    public static byte[] Encode(string text) => Encoding.UTF8.GetBytes(text);
}
