/*
 * Builds the numbered male and female student rows for the currently selected class record, and
 * runs the edit, remove and add-student popups over those rows. The constructor subscribes to the
 * main view model and, when one is given, to a second advisory view model. After that, a swapped
 * student collection, a changed selection, or a new advisory grade, section or roster each lead
 * back to RebuildRows. RebuildRows throws away every row and builds new ones instead of patching
 * them. The main view model owns the student data, so edits, removals and additions all go through
 * it.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Linq;
using CyreDor.Core.Models;
using CyreDor.Application.Services;
using System;
using System.Windows;
using System.Globalization;
using CyreDor.Application.Collections;

namespace CyreDor.Application.ViewModels
{
	public sealed partial class StudentEntryViewModel : ObservableObject
	{
		/// <summary>
		/// The collection whose CollectionChanged is currently hooked, kept so the handler can be
		/// detached when the main view model swaps in a new collection.
		/// </summary>
		private BulkObservableCollection<Student>? observedStudents;
		private readonly MainViewModel? advisoryMain;
		/// <summary>
		/// Stops SyncAdvisoryRosterIntoMatchingClassRecordTabs from running again while it is
		/// already running, for example when events raised during seeding call back into it.
		/// </summary>
		private bool isSyncingAdvisoryRoster;
		private bool isEditMode;
		private bool isAddStudentPopupOpen;
		public ObservableCollection<ClassAdvisoryStudentRow> MaleStudentRows { get; } = new();
		public ObservableCollection<ClassAdvisoryStudentRow> FemaleStudentRows { get; } = new();

		private string newStudentLastName = string.Empty;
		private string newStudentFirstName = string.Empty;
		private string newStudentMiddleInitial = string.Empty;
		private string newStudentGender = "Male";

		public StudentEntryViewModel(MainViewModel main, MainViewModel? advisoryMain = null)
		{
			Main = main;
			this.advisoryMain = advisoryMain;
			Main.PropertyChanged += OnMainPropertyChanged;
			if (advisoryMain != null)
			{
				advisoryMain.PropertyChanged += OnAdvisoryMainPropertyChanged;
				advisoryMain.AdvisoryStudentRosterChanged += OnAdvisoryStudentRosterChanged;
			}
			// Order matters: attach first so later changes are heard, then sync (which may replace
			// the current collection and reattach), then build rows from the final collection.
			AttachStudents(Main.CurrentClassRecordStudents);
			SyncAdvisoryRosterIntoMatchingClassRecordTabs();
			RebuildRows();
		}

		public MainViewModel Main { get; }

		public bool IsEditMode
		{
			get => isEditMode;
			set
			{
				if (SetProperty(ref isEditMode, value))
				{
					OnPropertyChanged(nameof(EditButtonLabel));
					OnPropertyChanged(nameof(IsNotEditMode));
					OnPropertyChanged(nameof(CanShowAddStudentHeaderButton));
					if (!value)
					{
						ClearSelections();
					}
				}
			}
		}

		public bool IsAddStudentPopupOpen
		{
			get => isAddStudentPopupOpen;
			set => SetProperty(ref isAddStudentPopupOpen, value);
		}

		public string NewStudentLastName
		{
			get => newStudentLastName;
			set => SetProperty(ref newStudentLastName, value);
		}

		public string NewStudentFirstName
		{
			get => newStudentFirstName;
			set => SetProperty(ref newStudentFirstName, value);
		}

		public string NewStudentMiddleInitial
		{
			get => newStudentMiddleInitial;
			set => SetProperty(ref newStudentMiddleInitial, value);
		}

		public string NewStudentGender
		{
			get => newStudentGender;
			set => SetProperty(ref newStudentGender, value);
		}

		/// <summary>
		/// Reads "Edit" while edit mode is on and "Edit Student" while it is off.
		/// </summary>
		public string EditButtonLabel => IsEditMode ? "Edit" : "Edit Student";
		public bool IsNotEditMode => !IsEditMode;
		/// <summary>
		/// Only true when at least one student has a non-blank Name, so an empty record hides the
		/// header add button.
		/// </summary>
		public bool HasUploadedNames => Main.CurrentClassRecordStudents.Any(student => !string.IsNullOrWhiteSpace(student.Name));
		public bool CanShowAddStudentHeaderButton => HasUploadedNames && IsNotEditMode;

		private void OnMainPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(MainViewModel.CurrentClassRecordStudents))
			{
				AttachStudents(Main.CurrentClassRecordStudents);
				RebuildRows();
				OnPropertyChanged(nameof(HasUploadedNames));
				OnPropertyChanged(nameof(CanShowAddStudentHeaderButton));
				return;
			}

			// Switching records drops edit mode, which also clears any row selections through the
			// IsEditMode setter.
			if (e.PropertyName == nameof(MainViewModel.SelectedClassRecordIndex))
			{
				IsEditMode = false;
				OnPropertyChanged(nameof(HasUploadedNames));
				OnPropertyChanged(nameof(CanShowAddStudentHeaderButton));
				return;
			}

			if (e.PropertyName == nameof(MainViewModel.SelectedClassRecordEntry)
				|| e.PropertyName == nameof(MainViewModel.HasConfiguredClassRecordEntries))
			{
				OnPropertyChanged(nameof(HasUploadedNames));
				OnPropertyChanged(nameof(CanShowAddStudentHeaderButton));
				return;
			}

			// Reacts only to the edit popup closing, then rebuilds so edited names and genders
			// show.
			if (e.PropertyName == nameof(MainViewModel.IsEditStudentPopupOpen) && !Main.IsEditStudentPopupOpen)
			{
				IsEditMode = false;
				RebuildRows();
			}
		}

		/// <summary>
		/// Grade or section changes can change which class record tabs match the advisory class, so
		/// the roster is seeded again.
		/// </summary>
		private void OnAdvisoryMainPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(MainViewModel.GradeLevel)
				|| e.PropertyName == nameof(MainViewModel.SectionName))
			{
				SyncAdvisoryRosterIntoMatchingClassRecordTabs();
			}
		}

		private void OnAdvisoryStudentRosterChanged(object? sender, EventArgs e)
		{
			SyncAdvisoryRosterIntoMatchingClassRecordTabs();
		}

		/// <summary>
		/// Does nothing without an advisory view model. When the seed call returns false, the
		/// current rows and flags are left as they are; otherwise the possibly new collection is
		/// attached and rows rebuilt.
		/// </summary>
		public void SyncAdvisoryRosterIntoMatchingClassRecordTabs()
		{
			if (isSyncingAdvisoryRoster || advisoryMain == null)
				return;

			isSyncingAdvisoryRoster = true;
			try
			{
				if (!Main.SeedMatchingAdvisoryClassRecordTabs(advisoryMain.GradeLevel, advisoryMain.SectionName, advisoryMain.CreateAdvisoryStudentSnapshot()))
					return;

				AttachStudents(Main.CurrentClassRecordStudents);
				RebuildRows();
				OnPropertyChanged(nameof(HasUploadedNames));
				OnPropertyChanged(nameof(CanShowAddStudentHeaderButton));
			}
			finally
			{
				isSyncingAdvisoryRoster = false;
			}
		}

		/// <summary>
		/// Returning on the same instance avoids subscribing twice, which would rebuild the rows
		/// twice per change.
		/// </summary>
		private void AttachStudents(BulkObservableCollection<Student> students)
		{
			if (ReferenceEquals(observedStudents, students))
				return;

			if (observedStudents != null)
				observedStudents.CollectionChanged -= OnStudentsChanged;

			observedStudents = students;
			observedStudents.CollectionChanged += OnStudentsChanged;
		}

		/// <summary>
		/// Any add, remove, reset or bulk change in the student collection rebuilds all rows.
		/// </summary>
		private void OnStudentsChanged(object? sender, NotifyCollectionChangedEventArgs e)
		{
			RebuildRows();
			OnPropertyChanged(nameof(HasUploadedNames));
			OnPropertyChanged(nameof(CanShowAddStudentHeaderButton));
		}

		/// <summary>
		/// Old rows are unsubscribed before clearing so discarded rows no longer reach the
		/// selection handler. Sorting by IsFemale puts males first (false sorts before true), then
		/// orders by GetSortName. Each gender is numbered on its own: two males and one female get
		/// 1, 2 and 1.
		/// </summary>
		private void RebuildRows()
		{
			foreach (var row in MaleStudentRows.Concat(FemaleStudentRows))
				row.PropertyChanged -= OnStudentRowPropertyChanged;

			MaleStudentRows.Clear();
			FemaleStudentRows.Clear();

			var maleNumber = 1;
			var femaleNumber = 1;

			foreach (var student in Main.CurrentClassRecordStudents
				.OrderBy(student => student.IsFemale)
				.ThenBy(GetSortName))
			{
				var row = new ClassAdvisoryStudentRow
				{
					Number = (student.IsFemale ? femaleNumber++ : maleNumber++).ToString(),
					LastName = ToUpperName(GetLastName(student)),
					FirstName = ToUpperName(GetFirstName(student)),
					MiddleInitial = ToUpperName(GetMiddleInitial(student)),
					IsFemale = student.IsFemale,
					SourceStudent = student
				};

				row.PropertyChanged += OnStudentRowPropertyChanged;

				if (student.IsFemale)
					FemaleStudentRows.Add(row);
				else
					MaleStudentRows.Add(row);
			}
		}

		/// <summary>
		/// Keeps at most one row selected: when a row becomes selected, every other row is
		/// deselected. Deselection events are ignored, so there is no recursion.
		/// </summary>
		private void OnStudentRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName != nameof(ClassAdvisoryStudentRow.IsSelected)
				|| sender is not ClassAdvisoryStudentRow selectedRow
				|| !selectedRow.IsSelected)
			{
				return;
			}

			foreach (var row in MaleStudentRows.Concat(FemaleStudentRows).Where(row => !ReferenceEquals(row, selectedRow)))
				row.IsSelected = false;
		}

		/// <summary>
		/// The first press only enters edit mode. The second press hands the selected rows to the
		/// main view model and leaves edit mode only if the edit popup actually opened; otherwise
		/// edit mode stays on.
		/// </summary>
		[RelayCommand]
		private void ToggleEditMode()
		{
			if (!IsEditMode)
			{
				IsEditMode = true;
				return;
			}

			var selectedRows = MaleStudentRows.Concat(FemaleStudentRows)
				.Where(row => row.IsSelected && row.SourceStudent != null)
				.ToList();

			Main.OpenEditSelectedStudentRows(selectedRows);
			if (Main.IsEditStudentPopupOpen)
				IsEditMode = false;
		}

		[RelayCommand]
		private void CancelEditMode()
		{
			IsEditMode = false;
		}

		/// <summary>
		/// The main view model decides whether anything was removed. Only on success are edit mode,
		/// selections and rows reset and the header flags re-raised.
		/// </summary>
		[RelayCommand]
		private void RemoveSelectedStudent()
		{
			var selectedRows = MaleStudentRows.Concat(FemaleStudentRows)
				.Where(row => row.IsSelected && row.SourceStudent != null)
				.ToList();

			if (Main.RemoveStudentsFromSelectedClassRecord(selectedRows))
			{
				IsEditMode = false;
				ClearSelections();
				RebuildRows();
				OnPropertyChanged(nameof(HasUploadedNames));
				OnPropertyChanged(nameof(CanShowAddStudentHeaderButton));
			}
		}

		[RelayCommand]
		private void OpenAddStudentPopup()
		{
			ResetAddStudentForm();
			IsEditMode = false;
			IsAddStudentPopupOpen = true;
		}

		[RelayCommand]
		private void CloseAddStudentPopup()
		{
			IsAddStudentPopupOpen = false;
			ResetAddStudentForm();
		}

		/// <summary>
		/// Last and first names are required; middle initial may stay blank. The form is cleared
		/// and rows rebuilt right after the add.
		/// </summary>
		[RelayCommand]
		private void SaveNewStudent()
		{
			if (string.IsNullOrWhiteSpace(NewStudentLastName) || string.IsNullOrWhiteSpace(NewStudentFirstName))
			{
				AppMessageBox.Show(
					"Please enter the student's last name and first name before saving.",
					"Incomplete Student Details",
					MessageBoxImage.Warning,
					null);
				return;
			}

			Main.AddStudentToSelectedClassRecord(NewStudentLastName, NewStudentFirstName, NewStudentMiddleInitial, NewStudentGender);

			IsAddStudentPopupOpen = false;
			ResetAddStudentForm();
			RebuildRows();
		}

		private void ClearSelections()
		{
			foreach (var row in MaleStudentRows.Concat(FemaleStudentRows))
				row.IsSelected = false;
		}

		private void ResetAddStudentForm()
		{
			NewStudentLastName = string.Empty;
			NewStudentFirstName = string.Empty;
			NewStudentMiddleInitial = string.Empty;
			// Falls back to "Male" when the main view model offers no gender options.
			NewStudentGender = Main.StudentGenderOptions.FirstOrDefault() ?? "Male";
		}

		/// <summary>
		/// Students with no LastName sort by their full Name instead.
		/// </summary>
		private static string GetSortName(Student student)
		{
			return !string.IsNullOrWhiteSpace(student.LastName) ? student.LastName : student.Name;
		}

		private static string GetLastName(Student student)
		{
			return !string.IsNullOrWhiteSpace(student.LastName) ? student.LastName.Trim() : SplitDisplayName(student.Name).lastName;
		}

		private static string GetFirstName(Student student)
		{
			return !string.IsNullOrWhiteSpace(student.FirstName) ? student.FirstName.Trim() : SplitDisplayName(student.Name).firstName;
		}

		/// <summary>
		/// An explicit middle initial is trimmed and a trailing dot removed, so "J." becomes "J".
		/// Name is parsed only when both LastName and FirstName are blank, so partly filled records
		/// get no parsed initial.
		/// </summary>
		private static string GetMiddleInitial(Student student)
		{
			if (!string.IsNullOrWhiteSpace(student.MiddleInitial))
				return student.MiddleInitial.Trim().TrimEnd('.');

			return string.IsNullOrWhiteSpace(student.LastName) && string.IsNullOrWhiteSpace(student.FirstName)
				? SplitDisplayName(student.Name).middleInitial
				: string.Empty;
		}

		/// <summary>
		/// Splits at the first comma into last name and given names; the last given word becomes
		/// the middle initial when there are two or more. For example, "Dela Cruz, Juan Miguel P."
		/// gives ("Dela Cruz", "Juan Miguel", "P"), and "Reyes, Ana" gives ("Reyes", "Ana", ""). A
		/// name without a comma becomes the last name alone.
		/// </summary>
		private static (string lastName, string firstName, string middleInitial) SplitDisplayName(string? name)
		{
			var trimmed = (name ?? string.Empty).Trim();
			if (string.IsNullOrWhiteSpace(trimmed))
				return (string.Empty, string.Empty, string.Empty);

			var commaParts = trimmed.Split(',', 2);
			if (commaParts.Length == 2)
			{
				var givenNames = commaParts[1].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
				var middleInitial = givenNames.Length > 1 ? givenNames[^1].Trim().TrimEnd('.') : string.Empty;
				var firstName = givenNames.Length > 1 ? string.Join(' ', givenNames.Take(givenNames.Length - 1)) : commaParts[1].Trim();
				return (commaParts[0].Trim(), firstName, middleInitial);
			}

			return (trimmed, string.Empty, string.Empty);
		}

		/// <summary>
		/// Null or blank input gives an empty string; anything else is trimmed and upper-cased with
		/// the current culture.
		/// </summary>
		private static string ToUpperName(string? value)
		{
			var trimmed = (value ?? string.Empty).Trim();
			return string.IsNullOrWhiteSpace(trimmed) ? string.Empty : trimmed.ToUpper(CultureInfo.CurrentCulture);
		}
	}
}
