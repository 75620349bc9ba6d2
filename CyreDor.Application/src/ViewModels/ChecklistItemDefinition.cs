/*
 * Observable checklist column header: generated properties hold the item's id, name, deadline text
 * and checked and total counts, and the partial change hooks re-raise notifications for the
 * derived HeaderText and CountText. This makes bindings refresh whenever any of their inputs
 * change.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels
{
    public partial class ChecklistItemDefinition : ObservableObject
    {
        [ObservableProperty]
        private int id;   

        [ObservableProperty]
        private string name = string.Empty;

        [ObservableProperty]
        private string deadlineText = string.Empty;

        [ObservableProperty]
        private int checkedCount;   

        [ObservableProperty]
        private int totalCount;

        /// <summary>
        /// Returns Name alone when the deadline is blank or whitespace, otherwise the name and
        /// deadline on two lines, so "Essay" with "Fri" gives "Essay\nFri".
        /// </summary>
        public string HeaderText
        {
            get
            {
                string name = Name;

                if (!string.IsNullOrWhiteSpace(DeadlineText))
                {
                    return name + "\n" + DeadlineText;
                }

                return name;
            }
        }

        /// <summary>
        /// For example, 3 checked out of 25 gives "3/25".
        /// </summary>
        public string CountText => $"{CheckedCount}/{TotalCount}";

        public override string ToString() => Name;

        partial void OnNameChanged(string value)
        {
            OnPropertyChanged(nameof(HeaderText));
        }

        partial void OnDeadlineTextChanged(string value)
        {
            OnPropertyChanged(nameof(HeaderText));
        }

        partial void OnCheckedCountChanged(int value)
        {
            OnPropertyChanged(nameof(CountText));
        }

        partial void OnTotalCountChanged(int value)
        {
            OnPropertyChanged(nameof(CountText));
        }
    }
}
