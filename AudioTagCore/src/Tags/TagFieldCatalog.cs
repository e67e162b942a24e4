/*
 * Holds the editor's fixed list of tag fields and answers lookups against it. Each field maps an
 * Id, a display name, a value kind and a group to the slots it occupies in ID3v2, Xiph, MP4, APE,
 * ID3v1 and RIFF INFO. Static setup runs in declaration order. BuildFields makes the list and
 * Verified rejects RIFF INFO slots that carry a rule. ById then indexes the fields by Id, and
 * SlotNames gathers every slot's string. Find, Require and SlotsFor go through ById, IsKnownSlot
 * probes SlotNames, and SlotNamesFor walks Fields again on each enumeration. The two Extended
 * helpers build text fields that use one name across four formats.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AudioTagCore.Tags;

/// <summary>The finite vocabulary the editor recognises, and where each of them lives in every format.</summary>
public static class TagFieldCatalog
{
    /// <summary>
    /// Reject, at build time, a definition that puts any rule other than <see cref="TagSlotRule.Verbatim"/> on a
    /// RIFF INFO slot: <see cref="AudioFile.RiffInfoChunkFields"/> applies none, so such a slot would write and read
    /// the wrong value.
    /// </summary>
    private static IReadOnlyList<TagFieldDefinition> Verified(List<TagFieldDefinition> fields)
    {
        // Fields are checked in catalogue order, and the first offending slot throws, so a load
        // reports one bad slot at a time. For example, if DiscNumber gained a RiffInfo slot with
        // NumberBeforeSlash, the message would name 'DiscNumber' and NumberBeforeSlash, and later
        // fields would go unchecked.
        foreach (TagFieldDefinition field in fields)
        {
            // Only RIFF INFO slots are checked. A field with none, such as Compilation or Lyrics,
            // passes without entering this loop, while Artist has both IART and ISTR checked.
            foreach (TagStorageSlot slot in field.SlotsFor(TagFormat.RiffInfo))
            {
                // Only the rule is compared, and a slot's TagSlotWrite setting is not looked at
                // here. Every RIFF INFO slot in BuildFields is built from just a format and a
                // name, so each passes only if that constructor leaves the rule at Verbatim.
                if (slot.Rule != TagSlotRule.Verbatim)
                {
                    // This runs while the static Fields property is being initialised. The
                    // exception therefore reaches callers wrapped in a TypeInitializationException
                    // on their first use of TagFieldCatalog. After that, every later use of the
                    // class fails the same way for the life of the process. The message shows the
                    // slot through its ToString.
                    throw new InvalidOperationException(
                        $"'{field.Id}' puts {slot.Rule} on its RIFF INFO slot {slot}, " +
                        "which AudioFile.RiffInfoChunkFields does not apply. Teach it the rule, or keep the slot plain.");
                }
            }
        }

        // The list passes through unchanged once every field is checked, and an empty list passes
        // trivially. A List already satisfies IReadOnlyList, so nothing is copied.
        return fields;
    }

    /// <summary>The definition catalogued under <paramref name="fieldId"/>, or <see langword="null"/>.</summary>
    public static TagFieldDefinition? Find(string fieldId)
        => ById.TryGetValue(fieldId, out TagFieldDefinition? definition) ? definition : null;

    /// <summary>
    /// The definition catalogued under <paramref name="fieldId"/>.
    /// </summary>
    /// <exception cref="ArgumentException">No definition is catalogued under that Id.</exception>
    public static TagFieldDefinition Require(string fieldId)
        => Find(fieldId) ?? throw new ArgumentException($"No tag field is catalogued as '{fieldId}'.", nameof(fieldId));

    /// <summary>Like <see cref="TagFieldDefinition.SlotsFor"/>, but keyed by the Id the catalogue gave the field.</summary>
    public static IEnumerable<TagStorageSlot> SlotsFor(string fieldId, TagFormat format)
        => Find(fieldId)?.SlotsFor(format) ?? [];

    /// <summary>The field definitions, in catalogue order.</summary>
    public static IReadOnlyList<TagFieldDefinition> Fields { get; } = Verified(BuildFields());

    /// <summary>
    /// Static initialisers run in textual order, so this must stay below Fields. Moved above it,
    /// Fields would still be null when ToDictionary runs, and the class would fail to load.
    /// ToDictionary throws on a repeated key, which is how the rule that each Id is unique gets
    /// enforced. The comparer is ordinal, so Find("title") misses "Title", and a null Id makes
    /// TryGetValue throw instead of returning null.
    /// </summary>
    private static readonly Dictionary<string, TagFieldDefinition> ById =
        Fields.ToDictionary(field => field.Id, StringComparer.Ordinal);

    /// <summary>
    /// This also reads Fields through BuildSlotNames, so it must stay below Fields for the same
    /// ordering reason as ById.
    /// </summary>
    private static readonly HashSet<string> SlotNames = BuildSlotNames();

    /// <summary>
    /// Whether <paramref name="name"/>, qualified for <paramref name="format"/>, is one of the slots a catalogued
    /// field uses.
    /// </summary>
    public static bool IsKnownSlot(TagFormat format, string name)
        => SlotNames.Contains(TagSlotNames.Qualified(format, name));

    /// <summary>Every slot name any field will use (unqualified, deduplicated), in field order.</summary>
    public static IEnumerable<string> SlotNamesFor(TagFormat format)
    {
        // The iterator body starts only when the result is enumerated, so every enumeration builds
        // its own seen set and re-walks Fields. Names are compared without regard to case.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        // Fields are walked in catalogue order, so the first field that uses a name fixes where
        // that name appears in the output.
        foreach (TagFieldDefinition field in Fields)
        {
            // For Xiph, DISCNUMBER comes up twice: once under DiscNumber and again as the third
            // slot of DiscTotal. It is yielded at DiscNumber's position, after TITLE, ARTIST, the
            // four album-artist names and ALBUM. TOTALDISCS and DISCTOTAL follow it.
            foreach (TagStorageSlot slot in field.SlotsFor(format))
            {
                // Add returns false for a name already seen, ignoring case. If "Title" and "TITLE"
                // were used in the same format, only the first spelling met would be yielded.
                // Slots of other formats never reach this point, so the same name in two formats
                // is not a clash here.
                if (seen.Add(slot.Name))
                {
                    // The bare Name is yielded, not the format-qualified string that SlotNames
                    // stores. For RiffInfo the output begins INAM, IART, ISTR, IPRD, DIRC, ITRK,
                    // IPRT, ICRD.
                    yield return slot.Name;
                }
            }
        }
    }

    /// <summary>
    /// Called from the SlotNames initialiser, so it reads Fields after Fields has been set and
    /// verified.
    /// </summary>
    private static HashSet<string> BuildSlotNames()
    {
        // The set ignores letter case, so IsKnownSlot matches a probe whatever the case of the
        // qualified string it is given.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        // A single set covers every format. The format must therefore be part of each stored
        // string to keep, for instance, Xiph "TITLE" apart from ID3v1 "TITLE".
        foreach (TagFieldDefinition field in Fields)
        {
            // Slots lists every format's slots, unlike the per-format SlotsFor used in Verified
            // and SlotNamesFor.
            foreach (TagStorageSlot slot in field.Slots)
            {
                // Each slot is stored through its ToString. IsKnownSlot probes with
                // TagSlotNames.Qualified(format, name), so a probe hits only where ToString
                // renders that same qualified form. A string that is already present, such as a
                // physical slot shared by a paired field, is ignored by Add without error.
                names.Add(slot.ToString());
            }
        }

        // The set is not exposed. It is read only through IsKnownSlot.
        return names;
    }

    /// <summary>
    /// Entry order is the order of Fields and of SlotNamesFor. Each Id must be unique, and any RIFF
    /// INFO slot must use no rule other than Verbatim, or the catalogue fails to load. Paired
    /// fields such as DiscNumber and DiscTotal share the same physical slot (TPOS, DISCNUMBER,
    /// disk, Disc) and split it by rule. A value of "2/3" in TPOS gives DiscNumber the part before
    /// the slash and DiscTotal the part after it. In MP4 the first and second values of "disk" are
    /// split the same way. Each pair names the other through Companion, and those Ids must
    /// match catalogued ones.
    /// </summary>
    private static List<TagFieldDefinition> BuildFields() =>
    [
        new TagFieldDefinition(
            "Title", "タイトル", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TIT2"),
                new TagStorageSlot(TagFormat.Xiph, "TITLE"),
                new TagStorageSlot(TagFormat.Mp4, "©nam"),
                new TagStorageSlot(TagFormat.Ape, "Title"),
                new TagStorageSlot(TagFormat.Id3v1, "TITLE"),
                new TagStorageSlot(TagFormat.RiffInfo, "INAM"),
            ],
            TagFieldGroup.Track),

        new TagFieldDefinition(
            "Artist", "アーティスト", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TPE1"),
                new TagStorageSlot(TagFormat.Xiph, "ARTIST"),
                new TagStorageSlot(TagFormat.Mp4, "©ART"),
                new TagStorageSlot(TagFormat.Ape, "Artist"),
                new TagStorageSlot(TagFormat.Id3v1, "ARTIST"),
                new TagStorageSlot(TagFormat.RiffInfo, "IART"),
                new TagStorageSlot(TagFormat.RiffInfo, "ISTR"),
            ],
            TagFieldGroup.Credits),

        new TagFieldDefinition(
            "AlbumArtist", "アルバムアーティスト", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TPE2"),
                new TagStorageSlot(TagFormat.Xiph, "ALBUMARTIST"),
                new TagStorageSlot(TagFormat.Xiph, "ALBUM ARTIST"),
                new TagStorageSlot(TagFormat.Xiph, "ENSEMBLE"),
                new TagStorageSlot(TagFormat.Xiph, "BAND"),
                new TagStorageSlot(TagFormat.Mp4, "aART"),
                new TagStorageSlot(TagFormat.Ape, "Album Artist"),
            ],
            TagFieldGroup.Album),

        new TagFieldDefinition(
            "Album", "アルバム", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TALB"),
                new TagStorageSlot(TagFormat.Xiph, "ALBUM"),
                new TagStorageSlot(TagFormat.Mp4, "©alb"),
                new TagStorageSlot(TagFormat.Ape, "Album"),
                new TagStorageSlot(TagFormat.Id3v1, "ALBUM"),
                new TagStorageSlot(TagFormat.RiffInfo, "IPRD"),
                new TagStorageSlot(TagFormat.RiffInfo, "DIRC"),
            ],
            TagFieldGroup.Album),

        new TagFieldDefinition(
            "DiscNumber", "ディスク番号", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TPOS", TagSlotRule.NumberBeforeSlash),
                new TagStorageSlot(TagFormat.Xiph, "DISCNUMBER", TagSlotRule.NumberBeforeSlash),
                new TagStorageSlot(TagFormat.Mp4, "disk", TagSlotRule.FirstValue),
                new TagStorageSlot(TagFormat.Ape, "Disc", TagSlotRule.NumberBeforeSlash),
            ],
            TagFieldGroup.Album, Companion: "DiscTotal"),

        new TagFieldDefinition(
            "DiscTotal", "ディスク総数", TagValueKind.Number,
            [
                new TagStorageSlot(TagFormat.Xiph, "TOTALDISCS"),
                new TagStorageSlot(TagFormat.Xiph, "DISCTOTAL"),
                new TagStorageSlot(TagFormat.Xiph, "DISCNUMBER", TagSlotRule.NumberAfterSlash),
                new TagStorageSlot(TagFormat.Id3v2, "TPOS", TagSlotRule.NumberAfterSlash),
                new TagStorageSlot(TagFormat.Mp4, "disk", TagSlotRule.SecondValue),
                new TagStorageSlot(TagFormat.Ape, "Disc", TagSlotRule.NumberAfterSlash),
            ],
            TagFieldGroup.Album, Companion: "DiscNumber"),

        new TagFieldDefinition(
            "TrackNumber", "トラック番号", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TRCK", TagSlotRule.NumberBeforeSlash),
                new TagStorageSlot(TagFormat.Xiph, "TRACKNUMBER", TagSlotRule.NumberBeforeSlash),
                new TagStorageSlot(TagFormat.Mp4, "trkn", TagSlotRule.FirstValue),
                new TagStorageSlot(TagFormat.Ape, "Track", TagSlotRule.NumberBeforeSlash),
                new TagStorageSlot(TagFormat.Id3v1, "TRACK"),
                new TagStorageSlot(TagFormat.RiffInfo, "ITRK"),
                new TagStorageSlot(TagFormat.RiffInfo, "IPRT"),
            ],
            TagFieldGroup.Track, Companion: "TrackTotal"),

        new TagFieldDefinition(
            "TrackTotal", "トラック総数", TagValueKind.Number,
            [
                new TagStorageSlot(TagFormat.Xiph, "TOTALTRACKS"),
                new TagStorageSlot(TagFormat.Xiph, "TRACKTOTAL"),
                new TagStorageSlot(TagFormat.Xiph, "TRACKNUMBER", TagSlotRule.NumberAfterSlash),
                new TagStorageSlot(TagFormat.Id3v2, "TRCK", TagSlotRule.NumberAfterSlash),
                new TagStorageSlot(TagFormat.Mp4, "trkn", TagSlotRule.SecondValue),
                new TagStorageSlot(TagFormat.Ape, "Track", TagSlotRule.NumberAfterSlash),
            ],
            TagFieldGroup.Track, Companion: "TrackNumber"),

        new TagFieldDefinition(
            "ReleaseDate", "リリース日", TagValueKind.Date,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TDRL", TagSlotWrite.Elsewhere),
                new TagStorageSlot(TagFormat.Id3v2, TagSlotNames.Id3UserText("RELEASEDATE"), TagSlotWrite.Elsewhere),
                new TagStorageSlot(TagFormat.Id3v2, "TDRC", TagSlotWrite.Elsewhere),
                new TagStorageSlot(TagFormat.Id3v2, "TYER", TagSlotRule.LeadingYear, TagSlotWrite.Elsewhere),
                new TagStorageSlot(TagFormat.Xiph, "RELEASETIME"),
                new TagStorageSlot(TagFormat.Xiph, "DATE", TagSlotWrite.Fallback),
                new TagStorageSlot(TagFormat.Mp4, "©day"),
                new TagStorageSlot(TagFormat.Ape, "Year"),
                new TagStorageSlot(TagFormat.Id3v1, "YEAR", TagSlotRule.LeadingYear),
                new TagStorageSlot(TagFormat.RiffInfo, "ICRD"),
            ],
            TagFieldGroup.Album),

        new TagFieldDefinition(
            "Genre", "ジャンル", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TCON", TagSlotRule.NumberedGenre),
                new TagStorageSlot(TagFormat.Xiph, "GENRE"),
                new TagStorageSlot(TagFormat.Mp4, "©gen"),
                new TagStorageSlot(TagFormat.Mp4, "gnre", TagSlotRule.NumberedGenre, TagSlotWrite.RemoveOnly),
                new TagStorageSlot(TagFormat.Ape, "Genre"),
                new TagStorageSlot(TagFormat.Id3v1, "GENRE"),
                new TagStorageSlot(TagFormat.RiffInfo, "IGNR"),
            ],
            TagFieldGroup.Track),

        new TagFieldDefinition(
            "Composer", "作曲者", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TCOM"),
                new TagStorageSlot(TagFormat.Xiph, "COMPOSER"),
                new TagStorageSlot(TagFormat.Mp4, "©wrt"),
                new TagStorageSlot(TagFormat.Ape, "Composer"),
                new TagStorageSlot(TagFormat.RiffInfo, "IWRI"),
            ],
            TagFieldGroup.Credits),

        new TagFieldDefinition(
            "Comment", "コメント", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "COMM"),
                new TagStorageSlot(TagFormat.Xiph, "COMMENT"),
                new TagStorageSlot(TagFormat.Mp4, "©cmt"),
                new TagStorageSlot(TagFormat.Ape, "Comment"),
                new TagStorageSlot(TagFormat.Id3v1, "COMMENT"),
                new TagStorageSlot(TagFormat.RiffInfo, "ICMT"),
            ],
            TagFieldGroup.Track),

        new TagFieldDefinition(
            "Compilation", "コンピレーション", TagValueKind.Boolean,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TCMP"),
                new TagStorageSlot(TagFormat.Xiph, "COMPILATION"),
                new TagStorageSlot(TagFormat.Mp4, "cpil"),
                new TagStorageSlot(TagFormat.Ape, "Compilation"),
            ],
            TagFieldGroup.Album),

        new TagFieldDefinition(
            "Subtitle", "副題", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TIT3"),
                new TagStorageSlot(TagFormat.Xiph, "SUBTITLE"),
                new TagStorageSlot(TagFormat.Mp4, TagSlotNames.Mp4ITunes("SUBTITLE")),
                new TagStorageSlot(TagFormat.Ape, "Subtitle"),
            ],
            TagFieldGroup.Track),

        new TagFieldDefinition(
            "DiscSubtitle", "ディスク副題", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TSST"),
                new TagStorageSlot(TagFormat.Xiph, "DISCSUBTITLE"),
                new TagStorageSlot(TagFormat.Mp4, TagSlotNames.Mp4ITunes("DISCSUBTITLE")),
                new TagStorageSlot(TagFormat.Ape, "DiscSubtitle"),
            ],
            TagFieldGroup.Album),

        new TagFieldDefinition(
            "Grouping", "グループ", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TIT1"),
                new TagStorageSlot(TagFormat.Xiph, "GROUPING"),
                new TagStorageSlot(TagFormat.Mp4, "©grp"),
                new TagStorageSlot(TagFormat.Ape, "Grouping"),
            ],
            TagFieldGroup.Album),

        new TagFieldDefinition(
            "Work", "作品", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, TagSlotNames.Id3UserText("WORK")),
                new TagStorageSlot(TagFormat.Xiph, "WORK"),
                new TagStorageSlot(TagFormat.Mp4, "©wrk"),
                new TagStorageSlot(TagFormat.Ape, "WORK"),
            ],
            TagFieldGroup.Album),

        new TagFieldDefinition(
            "Lyricist", "作詞者", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TEXT"),
                new TagStorageSlot(TagFormat.Xiph, "LYRICIST"),
                new TagStorageSlot(TagFormat.Mp4, TagSlotNames.Mp4ITunes("LYRICIST")),
                new TagStorageSlot(TagFormat.Ape, "Lyricist"),
            ],
            TagFieldGroup.Credits),

        new TagFieldDefinition(
            "Performer", "演奏者", TagValueKind.Text,
            [new TagStorageSlot(TagFormat.Xiph, "PERFORMER")],
            TagFieldGroup.Credits),

        new TagFieldDefinition(
            "Conductor", "指揮者", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TPE3"),
                new TagStorageSlot(TagFormat.Xiph, "CONDUCTOR"),
                new TagStorageSlot(TagFormat.Mp4, TagSlotNames.Mp4ITunes("CONDUCTOR")),
                new TagStorageSlot(TagFormat.Ape, "Conductor"),
            ],
            TagFieldGroup.Credits),

        new TagFieldDefinition(
            "Remixer", "リミキサー", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TPE4"),
                new TagStorageSlot(TagFormat.Xiph, "REMIXER"),
                new TagStorageSlot(TagFormat.Mp4, TagSlotNames.Mp4ITunes("REMIXER")),
                new TagStorageSlot(TagFormat.Ape, "MixArtist"),
            ],
            TagFieldGroup.Credits),

        new TagFieldDefinition(
            "Label", "レーベル", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TPUB"),
                new TagStorageSlot(TagFormat.Xiph, "LABEL"),
                new TagStorageSlot(TagFormat.Xiph, "ORGANIZATION"),
                new TagStorageSlot(TagFormat.Mp4, TagSlotNames.Mp4ITunes("LABEL")),
                new TagStorageSlot(TagFormat.Ape, "Label"),
            ],
            TagFieldGroup.Album),

        new TagFieldDefinition(
            "Copyright", "著作権", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TCOP"),
                new TagStorageSlot(TagFormat.Xiph, "COPYRIGHT"),
                new TagStorageSlot(TagFormat.Mp4, "cprt"),
                new TagStorageSlot(TagFormat.Ape, "Copyright"),
                new TagStorageSlot(TagFormat.RiffInfo, "ICOP"),
            ],
            TagFieldGroup.File),

        Extended("License", "ライセンス", TagFieldGroup.File, "LICENSE"),

        new TagFieldDefinition(
            "EncodedBy", "エンコードした人", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TENC"),
                new TagStorageSlot(TagFormat.Xiph, "ENCODEDBY"),
                new TagStorageSlot(TagFormat.Xiph, "ENCODED BY"),
                new TagStorageSlot(TagFormat.Xiph, "ENCODED-BY"),
                new TagStorageSlot(TagFormat.Mp4, "©too"),
                new TagStorageSlot(TagFormat.Ape, "EncodedBy"),
            ],
            TagFieldGroup.File),

        new TagFieldDefinition(
            "EncoderSettings", "エンコード設定", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TSSE"),
                new TagStorageSlot(TagFormat.Xiph, "ENCODERSETTINGS"),
                new TagStorageSlot(TagFormat.Xiph, "ENCODER"),
                new TagStorageSlot(TagFormat.Ape, "EncoderSettings"),
                // No LIST INFO "encoded with" chunk exists; ISFT ("software") is what tools write here.
                new TagStorageSlot(TagFormat.RiffInfo, "ISFT"),
            ],
            TagFieldGroup.File),

        new TagFieldDefinition(
            "InitialKey", "キー", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TKEY"),
                new TagStorageSlot(TagFormat.Xiph, "KEY"),
                new TagStorageSlot(TagFormat.Mp4, TagSlotNames.Mp4ITunes("initialkey")),
                new TagStorageSlot(TagFormat.Ape, "KEY"),
            ],
            TagFieldGroup.Track),

        new TagFieldDefinition(
            "Language", "言語", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TLAN"),
                new TagStorageSlot(TagFormat.Xiph, "LANGUAGE"),
                new TagStorageSlot(TagFormat.Mp4, TagSlotNames.Mp4ITunes("LANGUAGE")),
                new TagStorageSlot(TagFormat.Ape, "Language"),
            ],
            TagFieldGroup.Track),

        new TagFieldDefinition(
            "Media", "メディア", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TMED"),
                new TagStorageSlot(TagFormat.Xiph, "MEDIA"),
                new TagStorageSlot(TagFormat.Xiph, "SOURCEMEDIA"),
                new TagStorageSlot(TagFormat.Mp4, TagSlotNames.Mp4ITunes("MEDIA")),
                new TagStorageSlot(TagFormat.Ape, "Media"),
            ],
            TagFieldGroup.File),

        new TagFieldDefinition(
            "Mood", "ムード", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TMOO"),
                new TagStorageSlot(TagFormat.Xiph, "MOOD"),
                new TagStorageSlot(TagFormat.Mp4, TagSlotNames.Mp4ITunes("MOOD")),
                new TagStorageSlot(TagFormat.Ape, "Mood"),
            ],
            TagFieldGroup.Track),

        new TagFieldDefinition(
            "Isrc", "ISRC", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TSRC"),
                new TagStorageSlot(TagFormat.Xiph, "ISRC"),
                new TagStorageSlot(TagFormat.Mp4, TagSlotNames.Mp4ITunes("ISRC")),
                new TagStorageSlot(TagFormat.Ape, "ISRC"),
            ],
            TagFieldGroup.Track),

        new TagFieldDefinition(
            "Lyrics", "歌詞", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "USLT"),
                new TagStorageSlot(TagFormat.Xiph, "LYRICS"),
                new TagStorageSlot(TagFormat.Mp4, "©lyr"),
                new TagStorageSlot(TagFormat.Ape, "Lyrics"),
            ],
            TagFieldGroup.Track),

        new TagFieldDefinition(
            "Description", "説明", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Xiph, "DESCRIPTION"),
                new TagStorageSlot(TagFormat.Mp4, "desc"),
                new TagStorageSlot(TagFormat.RiffInfo, "ISBJ"),
            ],
            TagFieldGroup.Track),

        new TagFieldDefinition(
            "Version", "バージョン", TagValueKind.Text,
            [new TagStorageSlot(TagFormat.Xiph, "VERSION")],
            TagFieldGroup.Track),

        new TagFieldDefinition(
            "Location", "収録場所", TagValueKind.Text,
            [new TagStorageSlot(TagFormat.Xiph, "LOCATION")],
            TagFieldGroup.Track),

        new TagFieldDefinition(
            "Contact", "連絡先", TagValueKind.Text,
            [new TagStorageSlot(TagFormat.Xiph, "CONTACT")],
            TagFieldGroup.Track),

        new TagFieldDefinition(
            "OriginalAlbum", "オリジナルアルバム", TagValueKind.Text,
            [new TagStorageSlot(TagFormat.Id3v2, "TOAL")],
            TagFieldGroup.Album),

        new TagFieldDefinition(
            "OriginalArtist", "オリジナルアーティスト", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TOPE"),
                new TagStorageSlot(TagFormat.Ape, "Original Artist"),
            ],
            TagFieldGroup.Credits),

        new TagFieldDefinition(
            "OriginalFilename", "元のファイル名", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TOFN"),
                new TagStorageSlot(TagFormat.Xiph, "ORIGINALFILENAME"),
                new TagStorageSlot(TagFormat.Ape, "ORIGINALFILENAME"),
            ],
            TagFieldGroup.File),

        Extended("Artists", "アーティスト (全員)", TagFieldGroup.Credits, "ARTISTS"),

        new TagFieldDefinition(
            "TitleSort", "タイトル (並べ替え)", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TSOT"),
                new TagStorageSlot(TagFormat.Xiph, "TITLESORT"),
                new TagStorageSlot(TagFormat.Mp4, "sonm"),
                new TagStorageSlot(TagFormat.Ape, "TITLESORT"),
            ],
            TagFieldGroup.Sorting),

        new TagFieldDefinition(
            "ArtistSort", "アーティスト (並べ替え)", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TSOP"),
                new TagStorageSlot(TagFormat.Xiph, "ARTISTSORT"),
                new TagStorageSlot(TagFormat.Mp4, "soar"),
                new TagStorageSlot(TagFormat.Ape, "ARTISTSORT"),
            ],
            TagFieldGroup.Sorting),

        new TagFieldDefinition(
            "AlbumSort", "アルバム (並べ替え)", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TSOA"),
                new TagStorageSlot(TagFormat.Xiph, "ALBUMSORT"),
                new TagStorageSlot(TagFormat.Mp4, "soal"),
                new TagStorageSlot(TagFormat.Ape, "ALBUMSORT"),
            ],
            TagFieldGroup.Sorting),

        new TagFieldDefinition(
            "AlbumArtistSort", "アルバムアーティスト (並べ替え)", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TSO2"),
                new TagStorageSlot(TagFormat.Id3v2, TagSlotNames.Id3UserText("ALBUMARTISTSORT")),
                new TagStorageSlot(TagFormat.Xiph, "ALBUMARTISTSORT"),
                new TagStorageSlot(TagFormat.Mp4, "soaa"),
                new TagStorageSlot(TagFormat.Ape, "ALBUMARTISTSORT"),
            ],
            TagFieldGroup.Sorting),

        new TagFieldDefinition(
            "ComposerSort", "作曲者 (並べ替え)", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Id3v2, "TSOC"),
                new TagStorageSlot(TagFormat.Xiph, "COMPOSERSORT"),
                new TagStorageSlot(TagFormat.Mp4, "soco"),
                new TagStorageSlot(TagFormat.Ape, "COMPOSERSORT"),
            ],
            TagFieldGroup.Sorting),

        Extended("Barcode", "バーコード", TagFieldGroup.Album, "BARCODE"),
        Extended("CatalogNumber", "カタログ番号", TagFieldGroup.Album, "CATALOGNUMBER"),
        Extended("Asin", "ASIN", TagFieldGroup.Album, "ASIN"),
        Extended("Script", "用字", TagFieldGroup.Album, "SCRIPT"),
        Extended("ReleaseCountry", "発売国", TagFieldGroup.Album, "MusicBrainz Album Release Country", "RELEASECOUNTRY"),
        Extended("ReleaseStatus", "リリース状態", TagFieldGroup.Album, "MusicBrainz Album Status", "RELEASESTATUS"),
        Extended("ReleaseType", "リリース種別", TagFieldGroup.Album, "MusicBrainz Album Type", "RELEASETYPE"),

        new TagFieldDefinition(
            "MusicBrainzRecordingId", "MusicBrainz レコーディング ID", TagValueKind.Text,
            [
                new TagStorageSlot(TagFormat.Xiph, "MUSICBRAINZ_TRACKID"),
                new TagStorageSlot(TagFormat.Mp4, TagSlotNames.Mp4ITunes("MusicBrainz Track Id")),
                new TagStorageSlot(TagFormat.Ape, "MUSICBRAINZ_TRACKID"),
            ],
            TagFieldGroup.Identifier),

        Extended("MusicBrainzReleaseTrackId", "MusicBrainz リリーストラック ID", TagFieldGroup.Identifier,
            "MusicBrainz Release Track Id", "MUSICBRAINZ_RELEASETRACKID"),

        Extended("MusicBrainzAlbumId", "MusicBrainz アルバム ID", TagFieldGroup.Identifier,
            "MusicBrainz Album Id", "MUSICBRAINZ_ALBUMID"),

        Extended("MusicBrainzReleaseGroupId", "MusicBrainz リリースグループ ID", TagFieldGroup.Identifier,
            "MusicBrainz Release Group Id", "MUSICBRAINZ_RELEASEGROUPID"),

        Extended("MusicBrainzArtistId", "MusicBrainz アーティスト ID", TagFieldGroup.Identifier,
            "MusicBrainz Artist Id", "MUSICBRAINZ_ARTISTID"),

        Extended("MusicBrainzAlbumArtistId", "MusicBrainz アルバムアーティスト ID", TagFieldGroup.Identifier,
            "MusicBrainz Album Artist Id", "MUSICBRAINZ_ALBUMARTISTID"),

        Extended("MusicBrainzWorkId", "MusicBrainz 作品 ID", TagFieldGroup.Identifier,
            "MusicBrainz Work Id", "MUSICBRAINZ_WORKID"),

        Extended("MusicBrainzDiscId", "MusicBrainz ディスク ID", TagFieldGroup.Identifier,
            "MusicBrainz Disc Id", "MUSICBRAINZ_DISCID"),

        Extended("AcoustIdId", "AcoustID", TagFieldGroup.Identifier, "Acoustid Id", "ACOUSTID_ID"),
        Extended("AcoustIdFingerprint", "AcoustID フィンガープリント", TagFieldGroup.Identifier,
            "Acoustid Fingerprint", "ACOUSTID_FINGERPRINT"),

        Extended("ReplayGainTrackGain", "ReplayGain トラックゲイン", TagFieldGroup.Loudness, "REPLAYGAIN_TRACK_GAIN"),
        Extended("ReplayGainTrackPeak", "ReplayGain トラックピーク", TagFieldGroup.Loudness, "REPLAYGAIN_TRACK_PEAK"),
        Extended("ReplayGainTrackRange", "ReplayGain トラックレンジ", TagFieldGroup.Loudness, "REPLAYGAIN_TRACK_RANGE"),
        Extended("ReplayGainAlbumGain", "ReplayGain アルバムゲイン", TagFieldGroup.Loudness, "REPLAYGAIN_ALBUM_GAIN"),
        Extended("ReplayGainAlbumPeak", "ReplayGain アルバムピーク", TagFieldGroup.Loudness, "REPLAYGAIN_ALBUM_PEAK"),
        Extended("ReplayGainAlbumRange", "ReplayGain アルバムレンジ", TagFieldGroup.Loudness, "REPLAYGAIN_ALBUM_RANGE"),
        Extended("ReplayGainReferenceLoudness", "ReplayGain 基準音量", TagFieldGroup.Loudness,
            "REPLAYGAIN_REFERENCE_LOUDNESS"),
    ];

    /// <summary>
    /// A text field stored under the same name in every convention: an ID3v2 TXXX frame, an Xiph field,
    /// an MP4 iTunes item and an APE item.
    /// </summary>
    private static TagFieldDefinition Extended(
        string id,
        string displayName,
        TagFieldGroup group,
        string name) => Extended(id, displayName, group, name, name);

    /// <param name="describedAs">The name of the ID3v2 TXXX frame and the MP4 iTunes item.</param>
    /// <param name="fieldName">The name of the Xiph field and the APE item.</param>
    private static TagFieldDefinition Extended(
        string id,
        string displayName,
        TagFieldGroup group,
        string describedAs,
        string fieldName) => new(
        id,
        displayName,
        TagValueKind.Text,
        [
            new TagStorageSlot(TagFormat.Id3v2, TagSlotNames.Id3UserText(describedAs)),
            new TagStorageSlot(TagFormat.Xiph, fieldName),
            new TagStorageSlot(TagFormat.Mp4, TagSlotNames.Mp4ITunes(describedAs)),
            new TagStorageSlot(TagFormat.Ape, fieldName),
        ],
        group);
}
