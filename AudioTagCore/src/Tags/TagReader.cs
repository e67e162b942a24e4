using TagLib;
using TagLib.Ape;
using TagLib.Id3v1;
using TagLib.Id3v2;
using TagLib.Mpeg4;
using TagLib.Ogg;
using TagLib.Riff;

namespace AudioTagCore.Tags;

/// <summary>
/// Reads every tag container a file can hold into read-only values. Nothing here
/// decodes audio, so the cost is the reads TagLib.Sharp already does.
/// </summary>
public static class TagReader
{
    /// <summary>
    /// Every field the containers on disk define, read in container order.
    /// </summary>
    public static TagSet Read(TagLib.File file, string extension)
    {
        // Container order decides read order, with the native tag first.
        var containers = TagFormats.Containers(extension);
        // A null file or an extension with no containers yields the empty set.
        if (file == null || containers.Count == 0) return TagSet.Empty;

        var fields = new List<RawTagField>();
        foreach (var container in containers)
        {
            // Containers not on disk are skipped so that no empty tag is created or read.
            if (!file.Holds(container)) continue;
            switch (container)
            {
                case TagFormat.Id3v2: fields.AddRange(ReadId3v2(file)); break;
                case TagFormat.Xiph: fields.AddRange(ReadXiph(file)); break;
                case TagFormat.Mp4: fields.AddRange(ReadMp4(file)); break;
                case TagFormat.Id3v1: fields.AddRange(ReadId3v1(file)); break;
                case TagFormat.Ape: fields.AddRange(ReadApe(file)); break;
                case TagFormat.RiffInfo: fields.AddRange(ReadRiffInfo(file)); break;
            }
        }
        // Fields keep container order, then the order within each container.
        return TagSet.Build(containers, fields);
    }

    private static List<RawTagField> ReadXiph(TagLib.File file)
    {
        var fields = new List<RawTagField>();
        // A missing or differently typed Xiph tag yields no fields.
        if (file.GetTag(TagLib.TagTypes.Xiph) is not XiphComment comment) return fields;

        var names = new List<string>();
        // Names are copied out before GetField is called on each.
        foreach (string name in comment) names.Add(name);

        foreach (var name in names)
        {
            if (IsPictureField(name)) continue;
            Add(fields, TagFormat.Xiph, name, comment.GetField(name));
        }
        return fields;
    }

    /// <summary>
    /// Picture fields are an image, not a string, so ReadXiph skips them.
    /// </summary>
    private static bool IsPictureField(string name)
        => name.Equals("METADATA_BLOCK_PICTURE", StringComparison.OrdinalIgnoreCase)
           || name.Equals("COVERART", StringComparison.OrdinalIgnoreCase)
           || name.Equals("COVERARTMIME", StringComparison.OrdinalIgnoreCase);

    private static List<RawTagField> ReadId3v2(TagLib.File file)
    {
        var fields = new List<RawTagField>();
        if (file.GetTag(TagLib.TagTypes.Id3v2) is not TagLib.Id3v2.Tag tag) return fields;

        foreach (var frame in tag.GetFrames())
        {
            // The raw id is used for every frame kind but user text, which is named by its
            // description.
            var frameId = TagSlotNames.FromId3FrameId(frame.FrameId);
            switch (frame)
            {
                // Must come before TextInformationFrame, which it derives from; otherwise every
                // TXXX would collapse onto the id "TXXX".
                case UserTextInformationFrame user:
                    Add(fields, TagFormat.Id3v2,
                        TagSlotNames.Id3UserText(user.Description ?? ""), user.Text);
                    break;
                case TextInformationFrame text:
                    Add(fields, TagFormat.Id3v2, frameId, text.Text);
                    break;
                case UrlLinkFrame url:
                    Add(fields, TagFormat.Id3v2, frameId, url.Text);
                    break;
                case CommentsFrame comments:
                    // Described keeps comments with different descriptions apart as separate
                    // slots.
                    Add(fields, TagFormat.Id3v2, Described(frameId, comments.Description),
                        new[] { comments.Text ?? "" });
                    break;
                case UnsynchronisedLyricsFrame lyrics:
                    Add(fields, TagFormat.Id3v2, Described(frameId, lyrics.Description),
                        new[] { lyrics.Text ?? "" });
                    break;
            }
        }
        return fields;
    }

    /// <summary>The frame id, followed by the frame's description when it has one.</summary>
    private static string Described(string frameId, string? description)
        => string.IsNullOrEmpty(description)
            ? frameId
            : frameId + TagSlotNames.Id3DescriptionSeparator + description;

    private static List<RawTagField> ReadId3v1(TagLib.File file)
    {
        var fields = new List<RawTagField>();
        if (file.GetTag(TagLib.TagTypes.Id3v1) is not TagLib.Id3v1.Tag tag) return fields;

        // ID3v1 has fixed fields, so each is read by name; empty ones are dropped in Add.
        Add(fields, TagFormat.Id3v1, "TITLE", new[] { tag.Title ?? "" });
        Add(fields, TagFormat.Id3v1, "ARTIST", tag.Performers);
        Add(fields, TagFormat.Id3v1, "ALBUM", new[] { tag.Album ?? "" });
        Add(fields, TagFormat.Id3v1, "COMMENT", new[] { tag.Comment ?? "" });
        Add(fields, TagFormat.Id3v1, "GENRE", tag.Genres);
        // Year and track 0 mean unset and become "", which Add then drops.
        Add(fields, TagFormat.Id3v1, "YEAR", new[] { Number(tag.Year) });
        Add(fields, TagFormat.Id3v1, "TRACK", new[] { Number(tag.Track) });
        return fields;
    }

    /// <summary>
    /// 0 maps to "" so it reads as absent, e.g. 7 gives "7" and 0 gives "".
    /// </summary>
    private static string Number(uint value) => value > 0 ? value.ToString() : "";

    private static List<RawTagField> ReadApe(TagLib.File file)
    {
        var fields = new List<RawTagField>();
        if (file.GetTag(TagLib.TagTypes.Ape) is not TagLib.Ape.Tag tag) return fields;

        // Names are copied into a list before items are read.
        foreach (var name in new List<string>(tag))
        {
            var item = tag.GetItem(name);
            // Binary items are skipped, so only text items reach ToStringArray.
            if (item == null || item.Type == ItemType.Binary) continue;
            Add(fields, TagFormat.Ape, name, item.ToStringArray());
        }
        return fields;
    }

    private static List<RawTagField> ReadRiffInfo(TagLib.File file)
    {
        var fields = new List<RawTagField>();
        if (file.GetTag(TagLib.TagTypes.RiffInfo) is not InfoTag info) return fields;

        // The INFO ids the catalog names, then the ones it leaves unnamed.
        foreach (var id in TagFieldCatalog.SlotNamesFor(TagFormat.RiffInfo))
            Add(fields, TagFormat.RiffInfo, id, RiffInfoText.Read(info, id));
        // Both lists go through one reader, so the catalog and unnamed ids are read alike.
        foreach (var id in TagNames.RiffInfo.Unnamed)
            Add(fields, TagFormat.RiffInfo, id, RiffInfoText.Read(info, id));
        return fields;
    }

    private static List<RawTagField> ReadMp4(TagLib.File file)
    {
        var fields = new List<RawTagField>();
        if (file.GetTag(TagLib.TagTypes.Apple) is not AppleTag apple) return fields;

        foreach (var container in apple)
        {
            // Atom names such as ©nam come back with the © sign restored.
            var name = TagSlotNames.FromMp4AtomType(container.BoxType);
            switch (name)
            {
                // Freeform atoms are named by their mean and name children, not by their box type.
                case "----":
                    AddFreeform(fields, container);
                    break;
                case "covr": // Pictures, not text.
                    break;
                default:
                    Add(fields, TagFormat.Mp4, name, ReadMp4Values(name, container));
                    break;
            }
        }
        return fields;
    }

    /// <summary>
    /// A freeform atom is added under its mean and name pair; one that lacks
    /// either part is skipped.
    /// </summary>
    private static void AddFreeform(List<RawTagField> fields, Box box)
    {
        var mean = FreeformChild(box, "mean");
        var name = FreeformChild(box, "name");
        // A freeform slot needs both parts to round-trip through Mp4FreeformParts.
        if (mean == null || name == null) return;

        Add(fields, TagFormat.Mp4, TagSlotNames.Mp4Freeform(mean, name), ReadMp4Text(box));
    }

    /// <summary>The text a freeform atom's mean or name child carries, if it has one.</summary>
    private static string? FreeformChild(Box box, string childType)
        => box.GetChild(TagSlotNames.ToMp4AtomType(childType)) is AppleAdditionalInfoBox info
            ? info.Text
            : null;

    private static List<string> ReadMp4Values(string type, Box box)
    {
        // These atoms hold binary numbers, not text, so each is decoded by its own layout.
        if (type == "trkn" || type == "disk")
            return ReadMp4NumberPair(box);
        if (type == "cpil") return ReadMp4Flag(box);
        if (type == "gnre") return ReadMp4GenreIndex(box);
        return ReadMp4Text(box);
    }

    /// <summary>
    /// Only data boxes that hold text are read, so a binary box is never
    /// decoded as a string.
    /// </summary>
    private static List<string> ReadMp4Text(Box box)
    {
        var values = new List<string>();
        foreach (var data in DataBoxes(box))
        {
            if (!HoldsText(data)) continue;
            var text = data.Text;
            if (text is { Length: > 0 })
                values.Add(text);
        }
        return values;
    }

    /// <summary>
    /// Text in a data box is flag 1. Other type codes are binary and must be
    /// skipped rather than decoded.
    /// </summary>
    private static bool HoldsText(AppleDataBox data)
        => ((FullBox)data).Flags == 1;

    /// <summary>'trkn' and 'disk' hold the number and the total.</summary>
    private static List<string> ReadMp4NumberPair(Box box)
    {
        var values = new List<string>();
        foreach (var data in DataBoxes(box))
        {
            // Layout after the data header: two bytes skipped, number at bytes 2 and 3, total at 4
            // and 5, big-endian.
            var payload = ((Box)data).Data;
            if (payload == null) continue;
            // A payload too short for a number adds nothing.
            if (payload.Count >= 4)
            {
                // 0 means unknown, shown as absent rather than read out as 0 of n.
                ushort number = payload.Mid(2, 2).ToUShort();
                values.Add(number > 0 ? number.ToString() : "");
            }
            // Only the first data box is read; a payload without a total yields the number alone.
            if (payload.Count < 6) break;
            ushort total = payload.Mid(4, 2).ToUShort();
            // E.g. bytes 00 00 00 03 00 0C give "3" and "12".
            values.Add(total > 0 ? total.ToString() : "");
            break;
        }

        // An atom without a known number carries nothing worth showing.
        if (values.Count > 0 && values[0].Length == 0) values.Clear();
        return values;
    }

    /// <summary>'cpil' holds a single byte.</summary>
    private static List<string> ReadMp4Flag(Box box)
    {
        foreach (var data in DataBoxes(box))
        {
            var payload = ((Box)data).Data;
            if (payload is not { Count: > 0 }) continue;
            // Only the first non-empty box counts; any non-zero value reads as "1", zero as "",
            // which Add then drops.
            return [payload.ToUInt() != 0 ? "1" : ""];
        }
        return [];
    }

    /// <summary>
    /// 'gnre' holds a genre-index integer, and that integer is one more than the
    /// picker's own index.
    /// </summary>
    private static List<string> ReadMp4GenreIndex(Box box)
    {
        var values = new List<string>();
        foreach (var data in DataBoxes(box))
        {
            var payload = ((Box)data).Data;
            if (payload is not { Count: > 0 }) continue;
            // E.g. a stored 18 gives "17"; 0 means no genre and is skipped.
            ushort index = payload.ToUShort();
            if (index != 0) values.Add((index - 1).ToString());
        }
        return values;
    }

    /// <summary>The data boxes a container atom holds, in order.</summary>
    private static IEnumerable<AppleDataBox> DataBoxes(Box box)
    {
        var children = box.Children;
        // A box with no children yields nothing instead of failing.
        if (children == null) yield break;
        foreach (var child in children)
            if (child is AppleDataBox data)
                yield return data;
    }

    private static void Add(List<RawTagField> fields, TagFormat format, string name,
        IReadOnlyList<string>? values)
    {
        // A null list is treated like an empty one: no field is added.
        if (values == null) return;

        var kept = new List<string>(values.Count);
        foreach (var value in values)
            if (!string.IsNullOrEmpty(value)) kept.Add(value);
        // A field is added only when at least one value is non-empty, so RawTagField never holds
        // an empty list from here.
        if (kept.Count == 0) return;

        fields.Add(new RawTagField(format, name, kept));
    }
}
