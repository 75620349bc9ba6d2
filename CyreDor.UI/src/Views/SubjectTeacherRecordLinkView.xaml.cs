using System.Windows.Controls;

namespace CyreDor.UI.Views;

/// <summary>
/// The Link Subject Teacher Record screen: the properties and commands of SubjectTeacherRecordLinkViewModel, bound.
/// </summary>
public partial class SubjectTeacherRecordLinkView : UserControl
{
    public SubjectTeacherRecordLinkView()
    {
        InitializeComponent();
    }
}
