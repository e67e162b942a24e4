namespace AudioTagCore.Tags;

/// <summary>How a field's values are taken out of a slot's stored values, and put back.</summary>
public enum TagSlotRule
{
    /// <summary>The stored values as they are.</summary>
    Verbatim,
    /// <summary>"2/3" gives "2".</summary>
    NumberBeforeSlash,
    /// <summary>"2/3" gives "3"; a value without a slash gives nothing.</summary>
    NumberAfterSlash,
    /// <summary>The first of the stored values, e.g. the number of MP4's trkn pair.</summary>
    FirstValue,
    /// <summary>The second of the stored values, e.g. the total of MP4's trkn pair.</summary>
    SecondValue,
    /// <summary>The leading four-digit year of a date, "2021-03-07" giving "2021".</summary>
    LeadingYear,
    /// <summary>A genre number, "(17)" or "17", read as its genre name.</summary>
    NumberedGenre,
}

/// <summary>When TagWriter puts a value into a slot.</summary>
public enum TagSlotWrite
{
    /// <summary>Written when it holds values, or as the field's first slot when none does.</summary>
    Normal,
    /// <summary>Never written by TagWriter; another writer owns it (AudioFile.WriteReleaseDate).</summary>
    Elsewhere,
    /// <summary>Written when it holds values, and also when no other slot of its format does.</summary>
    Fallback,
    /// <summary>Read, and cleared whenever the field is written, but never written to.</summary>
    RemoveOnly,
}

/// <summary>One place a field may be stored: a slot name inside one tag format.</summary>
public sealed record TagStorageSlot(
    TagFormat Format,
    string Name,
    TagSlotRule Rule = TagSlotRule.Verbatim,
    TagSlotWrite Write = TagSlotWrite.Normal)
{
    public TagStorageSlot(TagFormat format, string name, TagSlotWrite write)
        : this(format, name, TagSlotRule.Verbatim, write)
    {
    }

    /// <summary>Whether values are written into the slot: it is neither left to another writer nor remove-only.</summary>
    public bool HoldsValues => Write is TagSlotWrite.Normal or TagSlotWrite.Fallback;

    /// <summary>The qualified name, e.g. "Xiph:TITLE"; TagFieldCatalog keys its slot set by it.</summary>
    public override string ToString() => TagSlotNames.Qualified(Format, Name);
}
