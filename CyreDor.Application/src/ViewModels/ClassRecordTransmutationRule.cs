/*
 * Holds one editable transmutation row as three strings: an initial range and the grade it maps
 * to. Its properties raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public partial class ClassRecordTransmutationRule : ObservableObject
{
    [ObservableProperty]
    private string initialMin = string.Empty;

    [ObservableProperty]
    private string initialMax = string.Empty;

    [ObservableProperty]
    private string transmutedGrade = string.Empty;

    public ClassRecordTransmutationRule()
    {
    }

    public ClassRecordTransmutationRule(string initialMin, string initialMax, string transmutedGrade)
    {
        InitialMin = initialMin;
        InitialMax = initialMax;
        TransmutedGrade = transmutedGrade;
    }

    /// <summary>
    /// Copies the three values into a new instance, so that editing the copy leaves the original
    /// untouched.
    /// </summary>
    public ClassRecordTransmutationRule Clone()
    {
        return new ClassRecordTransmutationRule(InitialMin, InitialMax, TransmutedGrade);
    }
}
