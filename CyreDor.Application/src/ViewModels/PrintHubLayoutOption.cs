/*
 * Immutable layout choice holding a key, display name, description and cards-per-page count, all
 * fixed at construction.
 */
namespace CyreDor.Application.ViewModels;

public sealed class PrintHubLayoutOption(string key, string displayName, string description, int cardsPerPage)
{
    public string Key { get; } = key;

    public string DisplayName { get; } = displayName;

    public string Description { get; } = description;

    public int CardsPerPage { get; } = cardsPerPage;

    /// <summary>
    /// Formatting the option as text yields its display name instead of the type name.
    /// </summary>
    public override string ToString() => DisplayName;
}
