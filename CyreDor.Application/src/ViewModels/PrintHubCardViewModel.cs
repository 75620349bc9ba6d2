/*
 * Holds what one printable student card binds to: a fixed title, a chosen student with a derived
 * display name, final grade texts and per-subject rows; the toolkit generates notifying properties
 * from the annotated fields.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels
{
    public class PrintCardGradeRow
    {
        public string SubjectName { get; set; } = string.Empty;
        public string GradeText { get; set; } = string.Empty;
        public string RemarksText { get; set; } = string.Empty;
    }

    public partial class PrintHubCardViewModel : ObservableObject
    {
        [ObservableProperty]
        private Student? selectedStudent;

        public string CardTitle { get; }
        /// <summary>
        /// Shows "Select Student" while no student is chosen.
        /// </summary>
        public string StudentName => SelectedStudent?.Name ?? "Select Student";

        [ObservableProperty]
        private string finalGradeText = string.Empty;

        [ObservableProperty]
        private string finalGradeRemarksText = string.Empty;

        public ObservableCollection<PrintCardGradeRow> GradeRows { get; } = new();

        public PrintHubCardViewModel(string cardTitle)
        {
            CardTitle = cardTitle;
        }

        partial void OnSelectedStudentChanged(Student? value)
        {
            // StudentName has no setter of its own, so bindings refresh it only through this
            // notice when the student changes.
            OnPropertyChanged(nameof(StudentName));
        }
    }
}
