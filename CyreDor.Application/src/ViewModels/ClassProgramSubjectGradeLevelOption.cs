/*
 * Pairs a subject name with a bindable grade-level switch, calling OptionChanged only when the
 * switch value changes; renaming the subject calls nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public partial class ClassProgramSubjectGradeLevelOption : ObservableObject
{
    [ObservableProperty]
    private string subjectName = string.Empty;

    [ObservableProperty]
    private bool isGradeLevelEnabled = true;

    public System.Action? OptionChanged { get; set; }

    partial void OnIsGradeLevelEnabledChanged(bool value)
    {
        OptionChanged?.Invoke();
    }
}
