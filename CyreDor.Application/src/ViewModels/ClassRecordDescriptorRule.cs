/*
 * Holds one editable rule, kept as text, that ties a grade range to a descriptor name and a text
 * color, with change notifications from the toolkit's generated properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public partial class ClassRecordDescriptorRule : ObservableObject
{
    [ObservableProperty]
    private string minGrade = string.Empty;

    [ObservableProperty]
    private string maxGrade = string.Empty;

    [ObservableProperty]
    private string descriptorName = string.Empty;

    [ObservableProperty]
    private string textColor = "Blue";

    public ClassRecordDescriptorRule()
    {
    }

    public ClassRecordDescriptorRule(string minGrade, string maxGrade, string descriptorName, string textColor)
    {
        MinGrade = minGrade;
        MaxGrade = maxGrade;
        DescriptorName = descriptorName;
        TextColor = textColor;
    }

    /// <summary>
    /// Builds a new rule from the same four strings, so later edits to the copy raise no
    /// notifications on this instance.
    /// </summary>
    public ClassRecordDescriptorRule Clone()
    {
        return new ClassRecordDescriptorRule(MinGrade, MaxGrade, DescriptorName, TextColor);
    }
}
