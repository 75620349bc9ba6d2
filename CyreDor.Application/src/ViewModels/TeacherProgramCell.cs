using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public partial class TeacherProgramCell : ObservableObject
{
    /// <summary>
    /// Toolkit-generated Subject and GradeSection properties wrap these fields and raise change
    /// notifications.
    /// </summary>
    [ObservableProperty]
    private string subject = string.Empty;

    [ObservableProperty]
    private string gradeSection = string.Empty;
}
