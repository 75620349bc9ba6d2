/*
 * Holds one student option with its assigned position and a display color, defaulting to
 * "#2F9BB0". IsAssigned is derived from the position, so each position change also raises a change
 * for IsAssigned.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels
{
    public partial class OfficerStudentOptionViewModel : ObservableObject
    {
        [ObservableProperty] private string assignedPosition = string.Empty;

        [ObservableProperty] private string assignedPositionColor = "#2F9BB0";

        public string Name { get; }
        public string DisplayName { get; }

        /// <summary>
        /// A position that is empty or whitespace only counts as unassigned.
        /// </summary>
        public bool IsAssigned => !string.IsNullOrWhiteSpace(AssignedPosition);

        public OfficerStudentOptionViewModel(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }

        partial void OnAssignedPositionChanged(string value)
        {
            OnPropertyChanged(nameof(IsAssigned));
        }
    }
}
