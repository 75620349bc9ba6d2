/*
 * Declares bindable state for MainViewModel covering student editing and add-student popups, grade
 * edits, transferred-out and dropped-out selections, class record and ranking loading flags, class
 * advisory name entry, and integrated subject setup. The CommunityToolkit.Mvvm source generator
 * turns each annotated private field into a public PascalCase property that raises PropertyChanged
 * only when assigned a different value.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Starts at 0; because the generated setter compares before notifying, assigning the current
    /// number again raises no change event.
    /// </summary>
    [ObservableProperty]
    private int taggingSnapshotVersion;

    [ObservableProperty]
    private bool isBulkUpdatingStudents;

    [ObservableProperty]
    private bool isEditModeActive;

    [ObservableProperty]
    private bool isEditStudentPopupOpen;

    [ObservableProperty]
    private bool isAddStudentPopupOpen;

    /// <summary>
    /// String fields start as string.Empty rather than null, so bindings and string handling see an
    /// empty value before anything is entered.
    /// </summary>
    [ObservableProperty]
    private string editStudentName = string.Empty;

    [ObservableProperty]
    private string selectedEditStudentGender = string.Empty;

    [ObservableProperty]
    private string newStudentName = string.Empty;

    [ObservableProperty]
    private string selectedNewStudentGender = string.Empty;

    [ObservableProperty]
    private string selectedEditGradeCriterion = string.Empty;

    [ObservableProperty]
    private string editGradeValue = string.Empty;

    [ObservableProperty]
    private bool isTransferredOutSelected;

    [ObservableProperty]
    private bool isDroppedOutSelected;

    /// <summary>
    /// Each bool flag defaults to false until code sets it.
    /// </summary>
    [ObservableProperty]
    private bool isClassRecordUploadingNames;

    [ObservableProperty]
    private bool isClassRankingLoading;

    [ObservableProperty]
    private bool isClassRecordLoading;

    [ObservableProperty]
    private bool isClassAdvisoryEditMode;

    [ObservableProperty]
    private bool isClassAdvisoryAddStudentPopupOpen;

    [ObservableProperty]
    private string classAdvisoryNewLastName = string.Empty;

    [ObservableProperty]
    private string classAdvisoryNewFirstName = string.Empty;

    [ObservableProperty]
    private string classAdvisoryNewMiddleInitial = string.Empty;

    [ObservableProperty]
    private string classAdvisoryNewGender = string.Empty;

    // Advanced Edit Setup — main integrated subject fields
    [ObservableProperty]
    private string integratedMainSubjectName = string.Empty;
    [ObservableProperty] private bool integratedSubjectIsIncludedInFinalGrade;

    /// <summary>
    /// Eight separate fields rather than a collection, so the generated properties run from
    /// IntegratedSubSubject1Name through IntegratedSubSubject8Name and the count is fixed at eight.
    /// </summary>
    [ObservableProperty]
    private string integratedSubSubject1Name = string.Empty;
    [ObservableProperty]
    private string integratedSubSubject2Name = string.Empty;
    [ObservableProperty]
    private string integratedSubSubject3Name = string.Empty;
    [ObservableProperty]
    private string integratedSubSubject4Name = string.Empty;
    [ObservableProperty]
    private string integratedSubSubject5Name = string.Empty;
    [ObservableProperty]
    private string integratedSubSubject6Name = string.Empty;
    [ObservableProperty]
    private string integratedSubSubject7Name = string.Empty;
    [ObservableProperty]
    private string integratedSubSubject8Name = string.Empty;

    /// <summary>
    /// Generated as Subject1Name, starting empty like the other strings.
    /// </summary>
    [ObservableProperty]
    private string subject1Name = string.Empty;
}
