using TagLib;
using TagLib.Id3v2;
using TagLib.Mpeg4;

namespace AudioTagCore.Tags;

/// <summary>
/// How a storage slot is named inside its tag, and the escaping that name needs.
/// Reader and writer both go through here, so a slot always round-trips.
///
/// MP4's freeform atoms live under the '----' container box with an extra mean
/// and name pair, which is why their naming departs from the plain
/// four-character atom names the other MP4 slots use.
/// </summary>
public static class TagSlotNames
{
    /// <summary>Separates a format from the slot name it qualifies.</summary>
    public const char QualifiedSeparator = ':';

    /// <summary>
    /// The Id3 and MP4 separators share ':' with QualifiedSeparator but are kept apart so each
    /// format's naming can change on its own.
    /// </summary>
    public const char Id3DescriptionSeparator = ':';
    /// <summary>
    /// Prefix that marks a user text frame slot, e.g. description "MOOD" becomes "TXXX:MOOD".
    /// </summary>
    public const string Id3UserTextPrefix = "TXXX:";

    /// <summary>
    /// Split at the first occurrence only, so a freeform name may itself contain ':' but a mean may
    /// not.
    /// </summary>
    public const char Mp4FreeformSeparator = ':';

    /// <summary>
    /// The four characters are the freeform container box type, followed by the separator.
    /// </summary>
    public const string Mp4FreeformPrefix = "----:";

    /// <summary>
    /// The sign and byte must stay paired; ToMp4AtomType and FromMp4AtomType swap one for the
    /// other.
    /// </summary>
    public const char Mp4CopyrightSign = '©';
    public const byte Mp4CopyrightByte = 0xA9;

    /// <summary>
    /// Mean used for freeform atoms in the iTunes domain, e.g. "----:com.apple.iTunes:ISRC".
    /// </summary>
    public const string Mp4ITunesMean = "com.apple.iTunes";

    /// <summary>The qualified name a tag-specific inspector shows for a field.</summary>
    public static string Qualified(TagFormat format, string name)
        => $"{format}{QualifiedSeparator}{name}";

    /// <summary>
    /// Id3UserTextDescription reverses this by stripping the same prefix.
    /// </summary>
    public static string Id3UserText(string description) => Id3UserTextPrefix + description;

    /// <summary>The description a TXXX slot carries, or null if the slot is not one.</summary>
    public static string? Id3UserTextDescription(string slotName)
        => slotName.StartsWith(Id3UserTextPrefix, StringComparison.Ordinal)
            ? slotName[Id3UserTextPrefix.Length..]
            : null;

    /// <summary>
    /// Mp4FreeformParts reverses this, splitting at the first separator after the prefix.
    /// </summary>
    public static string Mp4Freeform(string mean, string name)
        => Mp4FreeformPrefix + mean + Mp4FreeformSeparator + name;

    /// <summary>The freeform atom a slot names, as its mean and name parts.</summary>
    public static (string Mean, string Name)? Mp4FreeformParts(string slotName)
    {
        // Slots without the prefix are plain atoms, not freeform ones.
        if (!slotName.StartsWith(Mp4FreeformPrefix, StringComparison.Ordinal)) return null;
        // "----:com.apple.iTunes:ISRC" leaves "com.apple.iTunes:ISRC" here.
        var rest = slotName[Mp4FreeformPrefix.Length..];
        var separator = rest.IndexOf(Mp4FreeformSeparator);
        // The first ':' ends the mean, so "a:b:c" splits into mean "a" and name "b:c"; no
        // separator gives null.
        return separator < 0 ? null : (rest[..separator], rest[(separator + 1)..]);
    }

    /// <summary>A freeform atom in the iTunes reverse-DNS domain.</summary>
    public static string Mp4ITunes(string name) => Mp4Freeform(Mp4ITunesMean, name);

    /// <summary>Atom names such as ©alb carry © as one byte, the rest map by ASCII.</summary>
    public static ByteVector ToMp4AtomType(string name)
    {
        // One byte per char; chars other than © above 0xFF are cut to their low byte by the cast.
        var bytes = new byte[name.Length];
        for (var i = 0; i < name.Length; i++)
            bytes[i] = name[i] == Mp4CopyrightSign ? Mp4CopyrightByte : (byte)name[i];
        return new ByteVector(bytes);
    }

    /// <summary>
    /// Inverse of ToMp4AtomType: 0xA9 becomes © and each other byte maps to the char of the same
    /// value.
    /// </summary>
    public static string FromMp4AtomType(ByteVector type)
    {
        var chars = new char[type.Count];
        for (var i = 0; i < type.Count; i++)
            chars[i] = type[i] == Mp4CopyrightByte ? Mp4CopyrightSign : (char)type[i];
        return new string(chars);
    }

    /// <summary>
    /// Frame ids are ASCII, so each byte maps straight to one char.
    /// </summary>
    public static string FromId3FrameId(ByteVector frameId)
    {
        var chars = new char[frameId.Count];
        for (var i = 0; i < frameId.Count; i++) chars[i] = (char)frameId[i];
        return new string(chars);
    }
}
