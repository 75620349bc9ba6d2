/*
 * Observable student row for a checklist grid that wraps an optional Student, its own collection
 * of cell states, and flags for check state, gender and section headers. It subscribes to the
 * source student's PropertyChanged, detaching from the old student before the swap and attaching
 * to the new one after it, so that Name stays current.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels
{
    public partial class ChecklistStudentRow : ObservableObject
    {
        [ObservableProperty]
        private int studentId;

        [ObservableProperty]
        private string number = string.Empty;

        [ObservableProperty]
        private Student? sourceStudent;

        [ObservableProperty]
        private bool isChecked;

        [ObservableProperty]
        private bool isFemale;

        [ObservableProperty]
        private bool isSectionHeader;

        [ObservableProperty]
        private string displayName = string.Empty;

        /// <summary>
        /// Returns a non-blank DisplayName first, then the source student's name, and an empty
        /// string when no student is set.
        /// </summary>
        public string Name
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(DisplayName))
                {
                    return DisplayName;
                }

                return SourceStudent?.Name ?? string.Empty;
            }
        }

        public ObservableCollection<ChecklistCellState> Cells { get; } = new ObservableCollection<ChecklistCellState>();

        /// <summary>
        /// Re-raises Name only for the student's Name or IsFemale changes.
        /// </summary>
        private void OnSourceStudentPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Student.Name) || e.PropertyName == nameof(Student.IsFemale))
            {
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Unsubscribing from the outgoing student keeps it from holding this row alive and from
        /// raising stale Name notifications.
        /// </summary>
        partial void OnSourceStudentChanging(Student? value)
        {
            if (SourceStudent != null)
            {
                SourceStudent.PropertyChanged -= OnSourceStudentPropertyChanged;
            }
        }

        partial void OnSourceStudentChanged(Student? value)
        {
            if (value != null)
            {
                value.PropertyChanged += OnSourceStudentPropertyChanged;
            }

            OnPropertyChanged(nameof(Name));
        }

        partial void OnDisplayNameChanged(string value)
        {
            OnPropertyChanged(nameof(Name));
        }

    }
}
