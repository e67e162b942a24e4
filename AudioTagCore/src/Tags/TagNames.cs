namespace AudioTagCore.Tags;

/// <summary>Slot names a format defines that the catalogue gives no field.</summary>
public static class TagNames
{
    /// <summary>RIFF INFO ids.</summary>
    public static class RiffInfo
    {
        /// <summary>
        /// The standard INFO ids no catalogued field uses. They are read so that a save, which
        /// rewrites the whole INFO chunk, carries them over.
        /// </summary>
        public static IReadOnlyList<string> Unnamed { get; } =
        [
            "IARL", "ICMS", "ICRP", "IDIM", "IDPI", "IENG", "IKEY", "ILGT", "ILNG", "IMED",
            "IPLT", "ISHP", "ISRC", "ISRF", "ITCH", "ISMP", "IDIT",
        ];
    }
}
