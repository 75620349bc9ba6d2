/*
 * Holds one learner row with a checkbox for each term. The toolkit generates the notifying Term1
 * to Term3 properties, while the plain properties raise no notifications. DisplayName is left out
 * of JSON.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;

namespace CyreDor.Application.ViewModels;

public sealed partial class HrptaMeetingLearner : ObservableObject
{
    public int Number { get; set; }

    public int StudentId { get; set; }

    public string Name { get; set; } = string.Empty;

    [JsonIgnore]
    public string DisplayName => Name.ToUpperInvariant();

    public bool IsFemale { get; set; }

    [ObservableProperty]
    private bool term1;

    [ObservableProperty]
    private bool term2;

    [ObservableProperty]
    private bool term3;
}
