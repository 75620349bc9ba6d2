/*
 * Holds one officer input row: the officer's name, whether add and remove actions are offered, and
 * the fixed settings passed at construction. Callers set both action flags together through
 * SetEntryActions, and a change to either flag also raises a change for the combined
 * HasEntryActions. Free-text names are rewritten to title case by TitleCaseFormatter as they
 * change, while roster selections are kept as given.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels
{
    public partial class OfficerFieldViewModel : ObservableObject
    {
        /// <summary>
        /// Set only while the title-cased name is being written back, so the change it causes
        /// returns at once instead of formatting again.
        /// </summary>
        private bool _isApplyingTitleCase;

        [ObservableProperty] private string officerName = string.Empty;

        [ObservableProperty] private bool canAddEntry;

        [ObservableProperty] private bool canRemoveEntry;

        public string Key { get; }
        public string Position { get; }
        public ObservableCollection<OfficerStudentOptionViewModel> StudentOptions { get; }
        public bool IsRosterSelection { get; }
        public bool ShowPositionLabel { get; }
        public bool IsDynamicEntry { get; }

        /// <summary>
        /// Computed, so it has no change events of its own; both flag-changed hooks below raise
        /// them.
        /// </summary>
        public bool HasEntryActions => CanAddEntry || CanRemoveEntry;

        public OfficerFieldViewModel(
            string key,
            string position,
            ObservableCollection<OfficerStudentOptionViewModel> studentOptions,
            bool isRosterSelection,
            bool showPositionLabel,
            bool isDynamicEntry)
        {
            Key = key;
            Position = position;
            StudentOptions = studentOptions;
            IsRosterSelection = isRosterSelection;
            ShowPositionLabel = showPositionLabel;
            IsDynamicEntry = isDynamicEntry;
        }

        public void SetEntryActions(bool canAddEntry, bool canRemoveEntry)
        {
            CanAddEntry = canAddEntry;
            CanRemoveEntry = canRemoveEntry;
        }

        partial void OnCanAddEntryChanged(bool value)
        {
            OnPropertyChanged(nameof(HasEntryActions));
        }

        partial void OnCanRemoveEntryChanged(bool value)
        {
            OnPropertyChanged(nameof(HasEntryActions));
        }

        partial void OnOfficerNameChanged(string value)
        {
            // Roster selections keep the chosen name as it is, and the guard stops the write-back
            // below from re-entering.
            if (IsRosterSelection || _isApplyingTitleCase)
            {
                return;
            }

            string titleCased = TitleCaseFormatter.ToTitleCase(value);
            // A null value counts as empty here, and when formatting changes nothing, no
            // assignment is made and no further change event fires.
            if (string.Equals(value ?? string.Empty, titleCased, StringComparison.Ordinal))
            {
                return;
            }

            _isApplyingTitleCase = true;
            try
            {
                // This assignment calls this hook again, which returns early because the guard is
                // set.
                OfficerName = titleCased;
            }
            finally
            {
                _isApplyingTitleCase = false;
            }
        }
    }
}
