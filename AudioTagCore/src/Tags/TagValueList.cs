namespace AudioTagCore.Tags;

/// <summary>
/// Turns a field's stored values into the one line the editor shows, and that line back into
/// values.
/// </summary>
public static class TagValueList
{
    /// <summary>Put between values in the shown line.</summary>
    public const string Separator = "; ";

    /// <summary>The values as one line, e.g. ["A", "B"] gives "A; B".</summary>
    public static string Join(IReadOnlyList<string> values) => string.Join(Separator, values);

    /// <summary>
    /// The values a shown line stands for. A line equal to the join of
    /// <paramref name="storedValues"/> gives those values unchanged, so an unedited field keeps a
    /// value that itself holds the separator; any other line is cut at each ';', trimmed, and
    /// emptied parts dropped.
    /// </summary>
    public static List<string> Split(string text, IReadOnlyList<string>? storedValues)
    {
        if (storedValues != null && text == Join(storedValues))
            return [.. storedValues];
        return text.Split(Separator[0], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToList();
    }
}
