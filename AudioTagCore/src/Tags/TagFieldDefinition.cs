/*
 * Describes a tag field and its storage slots across containers; SlotsFor picks out one
 * container's slots.
 */
namespace AudioTagCore.Tags;

public sealed record TagFieldDefinition(
    string Id,
    string DisplayName,
    TagValueKind Kind,
    IReadOnlyList<TagStorageSlot> Slots,
    TagFieldGroup Group,
    string? Companion = null)
{
    /// <summary>
    /// Yields matching slots lazily in listed order, or nothing when the format has none.
    /// </summary>
    public IEnumerable<TagStorageSlot> SlotsFor(TagFormat format)
    {
        foreach (var slot in Slots)
            if (slot.Format == format) yield return slot;
    }
}
