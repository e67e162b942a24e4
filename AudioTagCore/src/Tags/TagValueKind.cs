namespace AudioTagCore.Tags;

/// <summary>What a field's text means; Boolean fields read and write as "1" or "".</summary>
public enum TagValueKind
{
    Text,
    Number,
    Date,
    Boolean,
}

/// <summary>The section of the editor a field is shown in.</summary>
public enum TagFieldGroup
{
    Track,
    Credits,
    Album,
    File,
    Sorting,
    Identifier,
    Loudness,
}
