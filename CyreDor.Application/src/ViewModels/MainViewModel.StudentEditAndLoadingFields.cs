/*
 * Holds the editing, popup, loading and subject-name state of the main view model as plain fields
 * only. CommunityToolkit.Mvvm's source generator turns each [ObservableProperty] field into a
 * public property with the first letter capitalized, for example RemarksRule8MaxGrade. That
 * property raises PropertyChanged only when the value differs, so bindings should target those
 * generated names.
 */
using System.Diagnostics.CodeAnalysis;
using System.Media;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Held as text, so a grade here is whatever the user typed and is not guaranteed to be a
        /// number. Like every string field in this file, it starts as null.
        /// </summary>
        [ObservableProperty]
        private string remarksRule8MaxGrade;
        [ObservableProperty]
        private int visibleRemarksRuleCount;

        /// <summary>
        /// Changes are signalled only when the number differs, since the generated setter skips
        /// equal values. Assigning the current value again raises no notification, so a bound
        /// listener sees an update only when a new number is set.
        /// </summary>
        [ObservableProperty]
        private int studentListVersion;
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
        [ObservableProperty]
        private string editStudentName;
        [ObservableProperty]
        private string selectedEditStudentGender;
        [ObservableProperty]
        private string newStudentName;
        [ObservableProperty]
        private string selectedNewStudentGender;
        [ObservableProperty]
        private string selectedEditGradeCriterion;
        [ObservableProperty]
        private string editGradeValue;
        /// <summary>
        /// Kept as two independent flags, and nothing here stops both from being true together.
        /// </summary>
        [ObservableProperty]
        private bool isTransferredOutSelected;
        [ObservableProperty]
        private bool isDroppedOutSelected;
        [ObservableProperty]
        private bool isClassRecordUploadingNames;
        [ObservableProperty]
        private bool isClassRankingLoading;
        [ObservableProperty]
        private bool isClassRecordLoading;
        [ObservableProperty]
        private string classRecordLoadingRemainingText;
        [ObservableProperty]
        private bool isClassAdvisoryEditMode;
        [ObservableProperty]
        private bool isClassAdvisoryAddStudentPopupOpen;
        [ObservableProperty]
        private string classAdvisoryNewLastName;
        [ObservableProperty]
        private string classAdvisoryNewFirstName;
        [ObservableProperty]
        private string classAdvisoryNewMiddleInitial;
        [ObservableProperty]
        private string classAdvisoryNewGender;
        [ObservableProperty]
        private string integratedMainSubjectName;
        [ObservableProperty]
        private bool integratedSubjectIsIncludedInFinalGrade;
        /// <summary>
        /// Five fixed name slots rather than a collection, so a sixth name has no field to go in.
        /// </summary>
        [ObservableProperty]
        private string integratedSubSubject1Name;
        [ObservableProperty]
        private string integratedSubSubject2Name;
        [ObservableProperty]
        private string integratedSubSubject3Name;
        [ObservableProperty]
        private string integratedSubSubject4Name;
        [ObservableProperty]
        private string integratedSubSubject5Name;
    }
}
