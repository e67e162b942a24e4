using TagLib;
using TagLib.Id3v2;
using TagLib.Mpeg4;
using TagLib.Ogg;
using TLTagTypes = TagLib.TagTypes;

namespace AudioTagCore.Tags;

/// <summary>
/// Writes catalogued fields into a file's tag containers in memory; saving is the caller's.
/// RIFF INFO is left to AudioFile, which writes that chunk itself.
/// </summary>
public static class TagWriter
{
    /// <summary>
    /// Removes the containers of the extension that TagLib# created in memory but the file does not
    /// hold on disk, so a save does not add them (an MP3 gains no ID3v1). The native container
    /// stays, as pictures and written fields need a home.
    /// </summary>
    public static void DiscardInventedTags(TagLib.File file, string extension)
    {
        var native = TagFormats.Native(extension);
        var discard = TLTagTypes.None;
        foreach (var container in TagFormats.Containers(extension))
            if (container != native)
                discard |= container.ToTagTypes();

        discard &= file.TagTypes & ~file.TagTypesOnDisk;
        if (discard != TLTagTypes.None)
            file.RemoveTags(discard);
    }

    /// <summary>
    /// Writes one catalogued field from its shown text into every container of the extension
    /// that the file holds on disk, and into the native one, which is created if missing. Text
    /// equal to what was read writes nothing, so untouched tags keep their exact form.
    /// </summary>
    public static void Write(TagLib.File file, string extension, TagSet tags, string fieldId,
        IReadOnlyDictionary<string, string> values, int id3Version)
    {
        var field = TagFieldCatalog.Require(fieldId);
        var text = values.GetValueOrDefault(fieldId, "");
        var stored = tags.Value(fieldId)?.Values;

        List<string> newValues;
        if (field.Kind == TagValueKind.Boolean)
        {
            if (TagSet.IsFlagSet(text) == tags.Flag(fieldId)) return;
            newValues = TagSet.IsFlagSet(text) ? ["1"] : [];
        }
        else
        {
            if (text == TagValueList.Join(stored ?? [])) return;
            newValues = TagValueList.Split(text, stored);
        }

        var native = TagFormats.Native(extension);
        foreach (var format in TagFormats.Containers(extension))
        {
            if (format == TagFormat.RiffInfo || !(format == native || file.Holds(format))) continue;
            if (file.GetTag(format.ToTagTypes(), format == native) is not { } tag) continue;

            var slots = newValues.Count > 0
                ? Targets(field, format, tags).Concat(field.SlotsFor(format)
                    .Where(slot => slot.Write == TagSlotWrite.RemoveOnly).Select(tags.AsSpelled))
                : field.SlotsFor(format).Where(slot => slot.Write != TagSlotWrite.Elsewhere).Select(tags.AsSpelled);

            foreach (var slot in slots)
            {
                var slotValues = slot.Write == TagSlotWrite.RemoveOnly
                    ? []
                    : SlotValues(field, slot, newValues, tags, values);
                WriteSlot(tag, slot, slotValues, id3Version);
            }
        }
    }

    /// <summary>
    /// The values an ID3v2 frame stores: as they are for 2.4 and for TXXX, which holds several
    /// strings in every version; one string joined by "/" for 2.3 frames.
    /// </summary>
    public static string[] Id3Strings(string frameId, IReadOnlyList<string> values, int version)
        => version >= 4 || frameId == "TXXX"
            ? [.. values]
            : [string.Join("/", values)];

    /// <summary>
    /// The slots a write goes to in one format, spelled as on disk: those that hold the field's
    /// values; when none does, the first Normal slot and every Fallback slot.
    /// </summary>
    private static List<TagStorageSlot> Targets(TagFieldDefinition field, TagFormat format, TagSet tags)
    {
        var writable = field.SlotsFor(format).Where(slot => slot.HoldsValues).ToList();
        var targets = writable.Where(slot => tags.Held(slot) != null).ToList();
        if (targets.Count == 0)
        {
            targets.AddRange(writable.Where(slot => slot.Write == TagSlotWrite.Normal).Take(1));
            targets.AddRange(writable.Where(slot => slot.Write == TagSlotWrite.Fallback));
        }
        return targets.Select(tags.AsSpelled).ToList();
    }

    /// <summary>
    /// What goes into one slot. A slot shared with the companion field holds both halves:
    /// "number/total" for the slash rules, and the number and total for MP4's pair atoms.
    /// </summary>
    private static List<string> SlotValues(TagFieldDefinition field, TagStorageSlot slot,
        List<string> fieldValues, TagSet tags, IReadOnlyDictionary<string, string> values)
    {
        var own = fieldValues.FirstOrDefault() ?? "";
        switch (slot.Rule)
        {
            case TagSlotRule.NumberBeforeSlash or TagSlotRule.NumberAfterSlash:
            {
                var companion = CompanionValue(field, slot, tags, values);
                if (companion == null) return own.Length > 0 ? [own] : [];
                var (number, total) = slot.Rule == TagSlotRule.NumberBeforeSlash ? (own, companion) : (companion, own);
                if (number.Length == 0 && total.Length == 0) return [];
                return [total.Length > 0 ? $"{number}/{total}" : number];
            }
            case TagSlotRule.FirstValue or TagSlotRule.SecondValue:
            {
                var companion = CompanionValue(field, slot, tags, values) ?? "";
                var (number, total) = slot.Rule == TagSlotRule.FirstValue ? (own, companion) : (companion, own);
                return number.Length == 0 && total.Length == 0 ? [] : [number, total];
            }
            case TagSlotRule.LeadingYear:
                return TagSet.LeadingYear(own) is { Length: > 0 } year ? [year] : [];
            default:
                return fieldValues;
        }
    }

    /// <summary>
    /// The companion field's first shown value when the companion writes to the same slot;
    /// otherwise null.
    /// </summary>
    private static string? CompanionValue(TagFieldDefinition field, TagStorageSlot slot, TagSet tags,
        IReadOnlyDictionary<string, string> values)
    {
        if (field.Companion == null || TagFieldCatalog.Find(field.Companion) is not { } companion) return null;
        if (!Targets(companion, slot.Format, tags).Any(target => target.Name == slot.Name)) return null;
        var text = values.GetValueOrDefault(companion.Id, "");
        return TagValueList.Split(text, tags.Value(companion.Id)?.Values).FirstOrDefault() ?? "";
    }

    private static void WriteSlot(TagLib.Tag tag, TagStorageSlot slot, List<string> values, int id3Version)
    {
        switch (tag)
        {
            case TagLib.Id3v2.Tag id3v2: WriteId3v2(id3v2, slot.Name, values, id3Version); break;
            case XiphComment xiph:
                if (values.Count > 0) xiph.SetField(slot.Name, [.. values]);
                else xiph.RemoveField(slot.Name);
                break;
            case AppleTag apple: WriteMp4(apple, slot, values); break;
            case TagLib.Ape.Tag ape:
                if (values.Count > 0) ape.SetValue(slot.Name, [.. values]);
                else ape.RemoveItem(slot.Name);
                break;
            case TagLib.Id3v1.Tag id3v1: WriteId3v1(id3v1, slot.Name, values); break;
        }
    }

    private static void WriteId3v2(TagLib.Id3v2.Tag tag, string name, List<string> values, int version)
    {
        if (TagSlotNames.Id3UserTextDescription(name) is { } userText)
        {
            if (values.Count > 0)
                UserTextInformationFrame.Get(tag, userText, true).Text = Id3Strings("TXXX", values, version);
            else if (UserTextInformationFrame.Get(tag, userText, false) is { } frame)
                tag.RemoveFrame(frame);
            return;
        }

        // COMM and USLT slots may carry a description after the frame id, e.g. "COMM:notes".
        var separator = name.IndexOf(TagSlotNames.Id3DescriptionSeparator);
        var frameId = separator < 0 ? name : name[..separator];
        var description = separator < 0 ? "" : name[(separator + 1)..];
        var joined = TagValueList.Join(values);
        switch (frameId)
        {
            case "COMM":
                if (values.Count > 0) CommentsFrame.Get(tag, description, null, true).Text = joined;
                else while (CommentsFrame.Get(tag, description, null, false) is { } frame) tag.RemoveFrame(frame);
                break;
            case "USLT":
                if (values.Count > 0) UnsynchronisedLyricsFrame.Get(tag, description, null, true).Text = joined;
                else while (UnsynchronisedLyricsFrame.Get(tag, description, null, false) is { } frame) tag.RemoveFrame(frame);
                break;
            default:
                if (values.Count > 0) TextInformationFrame.Get(tag, frameId, true).Text = Id3Strings(frameId, values, version);
                else tag.RemoveFrames(frameId);
                break;
        }
    }

    private static void WriteMp4(AppleTag apple, TagStorageSlot slot, List<string> values)
    {
        if (TagSlotNames.Mp4FreeformParts(slot.Name) is var (mean, name))
        {
            // SetDashBox removes one matching atom per call, and SetDashBoxes repeats the atom for
            // each value; so the atoms are cleared, one is written with the first value, and the
            // other values are added to it as data boxes.
            while (apple.GetDashBoxes(mean, name) != null) apple.SetDashBox(mean, name, "");
            if (values.Count == 0) return;
            apple.SetDashBox(mean, name, values[0]);
            var atom = apple.First(box => FreeformChild(box, "mean") == mean && FreeformChild(box, "name") == name);
            foreach (var value in values.Skip(1))
                atom.AddChild(new AppleDataBox(ByteVector.FromString(value, StringType.UTF8),
                    (uint)AppleDataBox.FlagType.ContainsText));
            return;
        }

        var type = TagSlotNames.ToMp4AtomType(slot.Name);
        if (values.Count == 0)
        {
            apple.ClearData(type);
        }
        else if (slot.Rule is TagSlotRule.FirstValue or TagSlotRule.SecondValue)
        {
            // 00 00, number, total (16-bit big-endian each), and for trkn two more zero bytes.
            var data = new ByteVector((byte)0, (byte)0);
            data.Add(ByteVector.FromUShort(ParseUShort(values[0])));
            data.Add(ByteVector.FromUShort(ParseUShort(values[1])));
            if (slot.Name == "trkn") data.Add(new ByteVector((byte)0, (byte)0));
            apple.SetData(type, data, (uint)AppleDataBox.FlagType.ContainsData);
        }
        else if (slot.Name == "cpil")
        {
            // Type 21 is a big-endian signed integer; TagLib# names it after tmpo, which also uses it.
            apple.SetData(type, new ByteVector((byte)1), (uint)AppleDataBox.FlagType.ForTempo);
        }
        else
        {
            apple.SetText(type, [.. values]);
        }
    }

    private static string? FreeformChild(Box box, string type)
        => (box.GetChild(TagSlotNames.ToMp4AtomType(type)) as AppleAdditionalInfoBox)?.Text;

    private static ushort ParseUShort(string text) => ushort.TryParse(text, out var number) ? number : (ushort)0;

    private static void WriteId3v1(TagLib.Id3v1.Tag tag, string name, List<string> values)
    {
        var joined = TagValueList.Join(values);
        var first = values.FirstOrDefault() ?? "";
        switch (name.ToUpperInvariant())
        {
            case "TITLE": tag.Title = joined; break;
            case "ARTIST": tag.Performers = [.. values]; break;
            case "ALBUM": tag.Album = joined; break;
            case "COMMENT": tag.Comment = joined; break;
            case "GENRE": tag.Genres = [.. values]; break;
            case "YEAR": tag.Year = uint.TryParse(first, out var year) ? year : 0; break;
            case "TRACK": tag.Track = uint.TryParse(first, out var track) ? track : 0; break;
        }
    }
}
