namespace CyreDor.Application.ViewModels;

/// <summary>
/// Immutable summary of a single status definition.
/// </summary>
public class TaggingStatusDefinitionInfo
{
    /// <summary>
    /// Values are stored as passed, with no checks, and the get-only properties fix them for the
    /// object's lifetime.
    /// </summary>
    public TaggingStatusDefinitionInfo(string key, string name, string badgeColorHex)
    {
        Key = key;
        Name = name;
        BadgeColorHex = badgeColorHex;
    }

    /// <summary>Machine-readable key.</summary>
    public string Key { get; }

    /// <summary>Human-readable display name.</summary>
    public string Name { get; }

    /// <summary>Hex colour string of the status badge.</summary>
    public string BadgeColorHex { get; }
}
