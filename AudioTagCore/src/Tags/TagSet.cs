namespace AudioTagCore.Tags;

/// <summary>
/// The raw fields one file holds, and each catalogued field's value resolved from them: the first
/// container, then the first of the field's slots there, that holds any value once the slot's rule
/// is applied.
/// </summary>
public sealed class TagSet
{
    /// <summary>No containers and no fields; what a file without tags reads as.</summary>
    public static TagSet Empty { get; } = new([], []);

    /// <summary>The containers the file's format can carry, native first; the order values are looked up in.</summary>
    public IReadOnlyList<TagFormat> Containers { get; }

    /// <summary>Every field as read, in container order.</summary>
    public IReadOnlyList<RawTagField> RawFields { get; }

    private TagSet(IReadOnlyList<TagFormat> containers, IReadOnlyList<RawTagField> rawFields)
    {
        Containers = containers;
        RawFields = rawFields;
    }

    public static TagSet Build(IReadOnlyList<TagFormat> containers, IReadOnlyList<RawTagField> fields)
        => new(containers, fields);

    /// <summary>
    /// The field's values, rule applied, under the slot name the file spells; null when no slot
    /// holds any.
    /// </summary>
    public RawTagField? Value(string fieldId)
    {
        var field = TagFieldCatalog.Find(fieldId);
        if (field == null) return null;
        foreach (var container in Containers)
            foreach (var slot in field.SlotsFor(container))
                if (Held(slot) is { } held)
                    return held;
        return null;
    }

    /// <summary>Whether the field's first value reads as set; see <see cref="IsFlagSet"/>.</summary>
    public bool Flag(string fieldId) => IsFlagSet(Value(fieldId)?.First ?? "");

    /// <summary>The slot under the name the file spells it with; the slot itself when the file lacks it.</summary>
    public TagStorageSlot AsSpelled(TagStorageSlot slot)
        => Raw(slot) is { } raw ? slot with { Name = raw.Name } : slot;

    /// <summary>The raw fields whose slot no catalogued field uses.</summary>
    public IEnumerable<RawTagField> UncataloguedFields
        => RawFields.Where(raw => !TagFieldCatalog.IsKnownSlot(raw.Format, raw.Name));

    /// <summary>The slot's values with its rule applied, under the name the file spells; null when none remain.</summary>
    internal RawTagField? Held(TagStorageSlot slot)
    {
        if (Raw(slot) is not { } raw) return null;
        var values = Apply(slot.Rule, raw.Values);
        return values.Count > 0 ? raw with { Values = values } : null;
    }

    /// <summary>"1", "true" and "yes" in any case are set; anything else is not.</summary>
    public static bool IsFlagSet(string value)
        => value == "1"
           || value.Equals("true", StringComparison.OrdinalIgnoreCase)
           || value.Equals("yes", StringComparison.OrdinalIgnoreCase);

    /// <summary>The four digits a date starts with, "2021-03-07" giving "2021"; "" when it starts otherwise.</summary>
    public static string LeadingYear(string date)
        => date.Length >= 4 && date[..4].All(char.IsAsciiDigit) ? date[..4] : "";

    /// <summary>
    /// The first raw field stored under the slot's name. Xiph, APE, RIFF INFO and ID3v1 names
    /// match in any case; ID3v2 and MP4 names match exactly.
    /// </summary>
    private RawTagField? Raw(TagStorageSlot slot)
    {
        var comparison = slot.Format is TagFormat.Id3v2 or TagFormat.Mp4
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;
        return RawFields.FirstOrDefault(raw => raw.Format == slot.Format && raw.Name.Equals(slot.Name, comparison));
    }

    private static List<string> Apply(TagSlotRule rule, IReadOnlyList<string> values)
    {
        IEnumerable<string> result = rule switch
        {
            TagSlotRule.NumberBeforeSlash => values.Select(value => value.Split('/')[0].Trim()),
            TagSlotRule.NumberAfterSlash => values.Select(value =>
                value.IndexOf('/') is var slash and >= 0 ? value[(slash + 1)..].Trim() : ""),
            TagSlotRule.FirstValue => values.Take(1),
            TagSlotRule.SecondValue => values.Skip(1).Take(1),
            TagSlotRule.LeadingYear => values.Select(LeadingYear),
            TagSlotRule.NumberedGenre => values.Select(GenreName),
            _ => values,
        };
        return result.Where(value => value.Length > 0).ToList();
    }

    /// <summary>"(17)", "17" or "(17)Rock" give the name of genre 17; other text is kept as it is.</summary>
    private static string GenreName(string value)
    {
        var number = value.StartsWith('(') && value.IndexOf(')') is var close and > 0
            ? value[1..close]
            : value;
        return byte.TryParse(number, out var index) && TagLib.Genres.IndexToAudio(index) is { } name
            ? name
            : value;
    }
}
