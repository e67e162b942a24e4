namespace AudioTagCore.Tags;

/// <summary>
/// One field as read from a tag container: the container, the slot name and
/// the non-empty values it holds.
/// </summary>
public sealed record RawTagField(TagFormat Format, string Name, IReadOnlyList<string> Values)
{
    /// <summary>
    /// "" when there are no values; the reader never builds such a field.
    /// </summary>
    public string First => Values.Count > 0 ? Values[0] : "";
}
