/*
 * Keeps the report card designer's option lists, student list and placed fields in step with the
 * main and profile view models and the behaviour worksheet view model, and rebuilds every field's
 * displayed text when that data changes. Each change handler first refreshes the option list the
 * change affects and then calls RefreshAllFieldText, so token values resolve against current
 * options. Scoped token keys put a month, a subject, or a term plus core value ahead of a base
 * token key, joined by '|', and paired Build and TryParse methods create and split them. allFields
 * holds fields for every template page while Fields holds only the current page's; AddField,
 * RemoveField and ClearFieldCollection keep both lists and the per-field PropertyChanged handlers
 * aligned, and edits to a field's token, case or layout properties trigger SaveLayout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public sealed partial class ReportCardDesignerViewModel : ObservableObject
{
	private void SubscribeToStudentsCollection(ObservableCollection<Student> students)
	{
		// The reference check stops a second subscription to the same collection, which would run
		// both refreshes twice for every change.
		if (ReferenceEquals(subscribedStudents, students))
		{
			return;
		}

		// The old collection is unsubscribed before switching, so a replaced Students collection
		// no longer drives this designer.
		if (subscribedStudents is not null)
		{
			subscribedStudents.CollectionChanged -= OnStudentsCollectionChanged;
		}

		subscribedStudents = students;
		subscribedStudents.CollectionChanged += OnStudentsCollectionChanged;
	}

	private void OnStudentsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
	{
		RefreshAvailableStudents();
		RefreshAllFieldText();
	}

	private void OnFieldsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
	{
		OnPropertyChanged(nameof(LayoutStatus));
		ClearFieldsCommand.NotifyCanExecuteChanged();
	}

	private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		// A replaced Students collection needs a new CollectionChanged subscription, not just a
		// refresh, because the handler is still attached to the old instance.
		if (e.PropertyName == nameof(MainViewModel.Students))
		{
			SubscribeToStudentsCollection(mainViewModel.Students);
			RefreshAvailableStudents();
			RefreshAllFieldText();
		}
		else if (e.PropertyName is nameof(MainViewModel.SelectedQuarterCountOption)
			or nameof(MainViewModel.Quarter1TabLabel)
			or nameof(MainViewModel.Quarter2TabLabel)
			or nameof(MainViewModel.Quarter3TabLabel)
			or nameof(MainViewModel.Quarter4TabLabel))
		{
			// Quarter count and tab labels only change the period list, so the period list is
			// rebuilt before the field text that may depend on the selected period.
			RefreshPeriodOptions();
			RefreshAllFieldText();
		}
		else if (e.PropertyName is nameof(MainViewModel.GradeLevel)
			or nameof(MainViewModel.SectionName)
			or nameof(MainViewModel.Subject1Name)
			or nameof(MainViewModel.Subject2Name)
			or nameof(MainViewModel.Subject3Name)
			or nameof(MainViewModel.Subject4Name)
			or nameof(MainViewModel.Subject5Name)
			or nameof(MainViewModel.Subject6Name)
			or nameof(MainViewModel.Subject7Name)
			or nameof(MainViewModel.Subject8Name)
			or nameof(MainViewModel.Subject9Name)
			or nameof(MainViewModel.Subject10Name)
			or nameof(MainViewModel.Subject20Name)
			or nameof(MainViewModel.Subject11Name)
			or nameof(MainViewModel.Subject12Name)
			or nameof(MainViewModel.Subject13Name)
			or nameof(MainViewModel.Subject14Name)
			or nameof(MainViewModel.Subject15Name)
			or nameof(MainViewModel.Subject16Name)
			or nameof(MainViewModel.Subject17Name)
			or nameof(MainViewModel.Subject18Name)
			or nameof(MainViewModel.Subject19Name))
		{
			// Any grade level, section or subject name change rebuilds the subject options so
			// their labels match the new names, and then refreshes the text.
			RefreshGradeSubjectOptions();
			RefreshAllFieldText();
		}
	}

	private void OnProfileViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(ProfileViewModel.SchoolYear))
		{
			RefreshAttendanceMonthOptions();
		}
		if (e.PropertyName == nameof(ProfileViewModel.SchoolLogoPath))
		{
			RefreshBuiltInTemplateDesignForCurrentProfile(saveLayout: true);
		}
		// Field text is refreshed for every profile property change, not only the two handled
		// above.
		RefreshAllFieldText();
	}

	private void RefreshPeriodOptions()
	{
		PeriodOptions.Clear();
		PeriodOptions.Add(mainViewModel.Quarter1TabLabel);
		PeriodOptions.Add(mainViewModel.Quarter2TabLabel);
		PeriodOptions.Add(mainViewModel.Quarter3TabLabel);
		// Three quarter labels are always offered; the fourth is added only when the main view
		// model shows a fourth quarter tab.
		if (mainViewModel.ShowQuarter4Tab)
		{
			PeriodOptions.Add(mainViewModel.Quarter4TabLabel);
		}

		// The current selection is kept when its label still exists; otherwise it moves to the
		// first label, so a renamed tab never leaves a stale selection.
		if (!PeriodOptions.Contains(SelectedPeriodOption))
		{
			SelectedPeriodOption = PeriodOptions.FirstOrDefault() ?? mainViewModel.Quarter1TabLabel;
		}
	}

	private void RefreshAttendanceMonthOptions()
	{
		// The selected key is captured before Clear, because clearing the list can drop the
		// selection; it is matched back case-insensitively afterwards, else the first option is
		// chosen.
		var currentKey = SelectedAttendanceMonthOption?.Key;
		AttendanceMonthOptions.Clear();
		foreach (var option in BuildAttendanceMonthOptions())
		{
			AttendanceMonthOptions.Add(option);
		}

		SelectedAttendanceMonthOption = AttendanceMonthOptions
			.FirstOrDefault(option => string.Equals(option.Key, currentKey, StringComparison.OrdinalIgnoreCase))
			?? AttendanceMonthOptions.FirstOrDefault();
	}

	private IReadOnlyList<ReportCardAttendanceMonthOption> BuildAttendanceMonthOptions()
	{
		// Produces twelve options in school-year order: months six to twelve of the first year,
		// months one to four of the second year, then the total entry, whose key and label are
		// both AttendanceTotalMonthKey.
		var (firstYear, secondYear) = GetSchoolYearRange();
		var options = new List<ReportCardAttendanceMonthOption>();

		foreach (var month in new[] { 6, 7, 8, 9, 10, 11, 12 })
		{
			options.Add(CreateAttendanceMonthOption(firstYear, month));
		}

		foreach (var month in new[] { 1, 2, 3, 4 })
		{
			options.Add(CreateAttendanceMonthOption(secondYear, month));
		}

		options.Add(new ReportCardAttendanceMonthOption(AttendanceTotalMonthKey, AttendanceTotalMonthKey));
		return options;
	}

	private (int FirstYear, int SecondYear) GetSchoolYearRange()
	{
		var schoolYear = profileViewModel?.SchoolYear;
		if (!string.IsNullOrWhiteSpace(schoolYear))
		{
			// Accepts a hyphen, en dash or em dash between the years and drops parts that are not
			// positive integers. For example "10 - 11" gives (10, 11), while "abc-11" keeps only
			// 11, fails the count check and falls back to the fixed default pair.
			var parts = schoolYear
				.Split(new[] { '-', '–', '—' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Select(part => int.TryParse(part, out var parsed) ? parsed : 0)
				.Where(year => year > 0)
				.ToList();
			if (parts.Count >= 2)
			{
				return (parts[0], parts[1]);
			}
		}

		return (2026, 2027);
	}

	private static ReportCardAttendanceMonthOption CreateAttendanceMonthOption(int year, int monthNumber)
	{
		// The key uses the abbreviated month with the year, and the label the full month name;
		// both use the invariant culture so keys stay the same on any machine.
		var date = new DateTime(year, monthNumber, 1);
		return new ReportCardAttendanceMonthOption(
			date.ToString("MMM yyyy", CultureInfo.InvariantCulture),
			date.ToString("MMMM", CultureInfo.InvariantCulture));
	}

	private IEnumerable<string> GetReportCardAttendanceMonthKeys()
	{
		// Skips the total entry, leaving the eleven month keys in the order
		// BuildAttendanceMonthOptions creates them.
		return BuildAttendanceMonthOptions()
			.Where(option => !option.IsTotal)
			.Select(option => option.Key);
	}

	private static bool IsMonthScopedAttendanceToken(string tokenKey)
	{
		// Ordinal comparison makes these matches case-sensitive; only these five base tokens take
		// a month scope.
		return string.Equals(tokenKey, AttendanceMonthLabelTokenKey, StringComparison.Ordinal)
			|| string.Equals(tokenKey, AttendanceSchoolDaysTokenKey, StringComparison.Ordinal)
			|| string.Equals(tokenKey, "AttendanceDaysPresent", StringComparison.Ordinal)
			|| string.Equals(tokenKey, "AttendanceDaysAbsent", StringComparison.Ordinal)
			|| string.Equals(tokenKey, "AttendanceDaysTardy", StringComparison.Ordinal);
	}

	private static string BuildAttendanceScopedTokenKey(string monthKey, string baseTokenKey)
	{
		// A month key never contains '|', so the first '|' after the prefix separates the month
		// from the base token key.
		return AttendanceScopedTokenPrefix + monthKey + "|" + baseTokenKey;
	}

	private static bool TryParseAttendanceScopedTokenKey(string tokenKey, out string monthKey, out string baseTokenKey)
	{
		monthKey = string.Empty;
		baseTokenKey = string.Empty;

		if (!tokenKey.StartsWith(AttendanceScopedTokenPrefix, StringComparison.Ordinal))
		{
			return false;
		}

		// Splitting into at most two parts keeps any later '|' inside the base token key; a
		// missing separator or a blank side rejects the key and leaves both outputs empty.
		var parts = tokenKey[AttendanceScopedTokenPrefix.Length..].Split('|', 2);
		if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
		{
			return false;
		}

		monthKey = parts[0];
		baseTokenKey = parts[1];
		return true;
	}

	private static bool IsAttendanceTotalMonth(string monthKey)
	{
		return string.Equals(monthKey, AttendanceTotalMonthKey, StringComparison.OrdinalIgnoreCase);
	}

	private static string FormatAttendanceMonthLabel(string monthKey)
	{
		if (IsAttendanceTotalMonth(monthKey))
		{
			return AttendanceTotalMonthKey;
		}

		// Both the abbreviated and full month forms are accepted and turned into the full month
		// name; a key that parses as neither is shown unchanged.
		if (DateTime.TryParseExact(
			monthKey.Trim(),
			new[] { "MMM yyyy", "MMMM yyyy" },
			CultureInfo.InvariantCulture,
			DateTimeStyles.None,
			out var parsedDate))
		{
			return parsedDate.ToString("MMMM", CultureInfo.InvariantCulture);
		}

		return monthKey;
	}

	private static string BuildDefaultAttendanceMonthKey()
	{
		// Gives the default attendance key and label from the same fixed first-of-month value, in
		// the same formats CreateAttendanceMonthOption uses.
		return new DateTime(2026, 6, 1).ToString("MMM yyyy", CultureInfo.InvariantCulture);
	}

	private static string BuildDefaultAttendanceMonthLabel()
	{
		return new DateTime(2026, 6, 1).ToString("MMMM", CultureInfo.InvariantCulture);
	}

	private void RefreshGradeSubjectOptions()
	{
		var currentKey = SelectedGradeSubjectOption?.Key;
		GradeSubjectOptions.Clear();

		var subjectNames = GetSubjectNames();
		// Keys follow the 1-based position in the subject list even when blank names are skipped,
		// so with blank subject two the third name still has key Subject3 and zero-based index 2.
		for (var i = 0; i < subjectNames.Count; i++)
		{
			if (string.IsNullOrWhiteSpace(subjectNames[i]))
			{
				continue;
			}

			GradeSubjectOptions.Add(new ReportCardGradeSubjectOption($"Subject{i + 1}", subjectNames[i].Trim(), i, false));
		}

		// General Average is always appended last, with index -1 and its flag set to true, which
		// sets it apart from the per-subject options.
		GradeSubjectOptions.Add(new ReportCardGradeSubjectOption(GradesGeneralAverageKey, "General Average", -1, true));

		SelectedGradeSubjectOption = GradeSubjectOptions.FirstOrDefault(option => string.Equals(option.Key, currentKey, StringComparison.OrdinalIgnoreCase))
			?? GradeSubjectOptions.FirstOrDefault();
	}

	private static bool IsGradeSubjectScopedToken(string tokenKey)
	{
		return string.Equals(tokenKey, GradesTerm1FinalGradeTokenKey, StringComparison.Ordinal)
			|| string.Equals(tokenKey, GradesTerm2FinalGradeTokenKey, StringComparison.Ordinal)
			|| string.Equals(tokenKey, GradesTerm3FinalGradeTokenKey, StringComparison.Ordinal)
			|| string.Equals(tokenKey, GradesFinalRatingTokenKey, StringComparison.Ordinal)
			|| string.Equals(tokenKey, GradesRemarksTokenKey, StringComparison.Ordinal);
	}

	private static string BuildGradesScopedTokenKey(string subjectKey, string baseTokenKey)
	{
		return GradesScopedTokenPrefix + subjectKey + "|" + baseTokenKey;
	}

	private static bool TryParseGradesScopedTokenKey(string tokenKey, out string subjectKey, out string baseTokenKey)
	{
		subjectKey = string.Empty;
		baseTokenKey = string.Empty;

		if (!tokenKey.StartsWith(GradesScopedTokenPrefix, StringComparison.Ordinal))
		{
			return false;
		}

		// Uses the same two-part split as the attendance keys, with subject keys such as Subject3
		// in place of the month.
		var parts = tokenKey[GradesScopedTokenPrefix.Length..].Split('|', 2);
		if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
		{
			return false;
		}

		subjectKey = parts[0];
		baseTokenKey = parts[1];
		return true;
	}

	private string FormatGradeSubjectLabel(string subjectKey)
	{
		if (string.Equals(subjectKey, GradesGeneralAverageKey, StringComparison.OrdinalIgnoreCase))
		{
			return "General Average";
		}

		// A subject key whose name is now blank is labelled by its number, for example "Subject
		// 3", rather than by an empty string.
		if (TryParseGradeSubjectIndex(subjectKey, out var zeroBasedIndex))
		{
			var subjectName = GetSubjectName(zeroBasedIndex + 1);
			return string.IsNullOrWhiteSpace(subjectName) ? $"Subject {zeroBasedIndex + 1}" : subjectName;
		}

		return subjectKey;
	}

	private void RefreshBehaviourOptions()
	{
		// Term options are rebuilt with fixed keys Term1 to Term3 and indexes 0 to 2, which must
		// agree with TryParseBehaviourTermIndex.
		var currentTermKey = SelectedBehaviourTermOption?.Key;
		BehaviourTermOptions.Clear();
		BehaviourTermOptions.Add(new ReportCardBehaviourTermOption("Term1", "Term 1", 0));
		BehaviourTermOptions.Add(new ReportCardBehaviourTermOption("Term2", "Term 2", 1));
		BehaviourTermOptions.Add(new ReportCardBehaviourTermOption("Term3", "Term 3", 2));

		SelectedBehaviourTermOption = BehaviourTermOptions.FirstOrDefault(option => string.Equals(option.Key, currentTermKey, StringComparison.OrdinalIgnoreCase))
			?? BehaviourTermOptions.FirstOrDefault();

		var currentCoreValueKey = SelectedBehaviourCoreValueOption?.Key;
		BehaviourCoreValueOptions.Clear();
		foreach (var row in BehaviourCoreValueRows)
		{
			// Each row's first item is the option key, while the label is built from its second
			// item, used as the core value key, and its third item as the suffix.
			BehaviourCoreValueOptions.Add(new ReportCardBehaviourCoreValueOption(row.Item1, FormatBehaviourCoreValueRowLabel(row.Item2, row.Item3)));
		}

		SelectedBehaviourCoreValueOption = BehaviourCoreValueOptions.FirstOrDefault(option => string.Equals(option.Key, currentCoreValueKey, StringComparison.OrdinalIgnoreCase))
			?? BehaviourCoreValueOptions.FirstOrDefault();
	}

	private static bool IsBehaviourScopedToken(string tokenKey)
	{
		return string.Equals(tokenKey, BehaviourRatingTokenKey, StringComparison.Ordinal)
			|| string.Equals(tokenKey, BehaviourTermTokenKey, StringComparison.Ordinal)
			|| string.Equals(tokenKey, BehaviourCoreValueTokenKey, StringComparison.Ordinal)
			|| string.Equals(tokenKey, BehaviourStatementsTokenKey, StringComparison.Ordinal);
	}

	private static string BuildBehaviourScopedTokenKey(string termKey, string coreValueKey, string baseTokenKey)
	{
		return $"{BehaviourScopedTokenPrefix}{termKey}|{coreValueKey}|{baseTokenKey}";
	}

	private static bool TryParseBehaviourScopedTokenKey(string tokenKey, out string termKey, out string coreValueKey, out string baseTokenKey)
	{
		termKey = string.Empty;
		coreValueKey = string.Empty;
		baseTokenKey = string.Empty;

		if (!tokenKey.StartsWith(BehaviourScopedTokenPrefix, StringComparison.Ordinal))
		{
			return false;
		}

		// Behaviour keys carry three parts: term, core value and base token key; any blank part
		// makes the key invalid.
		var parts = tokenKey[BehaviourScopedTokenPrefix.Length..].Split('|', 3);
		if (parts.Length != 3 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]) || string.IsNullOrWhiteSpace(parts[2]))
		{
			return false;
		}

		termKey = parts[0];
		coreValueKey = parts[1];
		baseTokenKey = parts[2];
		return true;
	}

	private static string FormatBehaviourTermLabel(string termKey)
	{
		if (!TryParseBehaviourTermIndex(termKey, out var zeroBasedIndex))
		{
			return termKey;
		}

		return $"Term {zeroBasedIndex + 1}";
	}

	private string FormatBehaviourCoreValueLabel(string coreValueKey)
	{
		// A label from the behaviour worksheet wins when it is not blank; otherwise the fixed
		// numbered labels below are used, and unknown keys are returned as they are.
		var fromWorksheet = behavioralTrackingSheetViewModel?.GetObservedValuesCoreValueLabel(coreValueKey);
		if (!string.IsNullOrWhiteSpace(fromWorksheet))
		{
			return fromWorksheet.Trim();
		}

		return coreValueKey switch
		{
			BehaviourMakaDiyosKey => "1. Maka-Diyos",
			BehaviourMakataoKey => "2. Makatao",
			BehaviourMakaKalikasanKey => "3. Maka-Kalikasan",
			BehaviourMakabansaKey => "4. Makabansa",
			_ => coreValueKey
		};
	}

	/// <summary>Behaviour tab card: Core value title plus the English suffix for that row.</summary>
	private string FormatBehaviourCoreValueRowLabel(string coreValueKey, string suffix)
	{
		// The numbered label loses its number prefix first, so "2. Makatao" with suffix S becomes
		// "Makatao (S)".
		var title = StripLeadingCoreValueNumber(FormatBehaviourCoreValueLabel(coreValueKey));
		if (!string.IsNullOrWhiteSpace(suffix))
		{
			return title + " (" + suffix + ")";
		}

		return title;
	}

	private static string StripLeadingCoreValueNumber(string value)
	{
		var trimmed = value.Trim();
		// A prefix is removed only when everything before the first ". " is digits; "1.
		// Maka-Diyos" gives "Maka-Diyos", while text with no ". " or a non-digit prefix is only
		// trimmed.
		var dot = trimmed.IndexOf(". ", StringComparison.Ordinal);
		if (dot <= 0 || !trimmed[..dot].All(char.IsDigit))
		{
			return trimmed;
		}

		return trimmed[(dot + 2)..].Trim();
	}

	private static bool TryParseBehaviourTermIndex(string termKey, out int zeroBasedIndex)
	{
		zeroBasedIndex = -1;
		// The four-character "Term" prefix is matched case-insensitively and the rest must be 1 to
		// 3, so "Term2" gives 1 and "Term4" is rejected.
		if (!termKey.StartsWith("Term", StringComparison.OrdinalIgnoreCase) || !int.TryParse(termKey[4..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var oneBasedIndex) || oneBasedIndex is < 1 or > 3)
		{
			return false;
		}

		zeroBasedIndex = oneBasedIndex - 1;
		return true;
	}

	private static bool TryParseGradeSubjectIndex(string subjectKey, out int zeroBasedIndex)
	{
		zeroBasedIndex = -1;
		if (!subjectKey.StartsWith("Subject", StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}

		// All digits anywhere in the key are joined, so "Subject12" gives 11; a key with no digits
		// fails because an empty string does not parse.
		var digits = new string(subjectKey.Where(char.IsDigit).ToArray());
		if (!int.TryParse(digits, out var oneBasedIndex) || oneBasedIndex <= 0)
		{
			return false;
		}

		zeroBasedIndex = oneBasedIndex - 1;
		return true;
	}

	private void RefreshAvailableStudents()
	{
		var previousStudent = SelectedStudent;
		AvailableStudents.Clear();
		var namedStudents = mainViewModel.Students.Where(student => !string.IsNullOrWhiteSpace(student.Name)).ToList();
		// The Certificate Maker offers the term's eligible learners, highest general average first.
		var offeredStudents = certificateEligibleLearners is null
			? namedStudents
			: certificateEligibleLearners(CertificateTermNumber)
				.Select(learner => namedStudents.FirstOrDefault(student => learner.StudentId > 0 ? student.Id == learner.StudentId : student.Name.Trim() == learner.Name))
				.OfType<Student>()
				.ToList();
		foreach (var student in offeredStudents)
		{
			AvailableStudents.Add(student);
		}

		// The previous student stays selected only if still offered; the navigation commands are
		// re-evaluated because the list size may have changed.
		SelectedStudent = previousStudent is not null && AvailableStudents.Contains(previousStudent)
			? previousStudent
			: AvailableStudents.FirstOrDefault();
		SelectPreviousStudentCommand.NotifyCanExecuteChanged();
		SelectNextStudentCommand.NotifyCanExecuteChanged();
	}

	private void MoveSelectedStudent(int offset)
	{
		if (AvailableStudents.Count == 0)
		{
			return;
		}

		var currentIndex = SelectedStudent is null ? -1 : AvailableStudents.IndexOf(SelectedStudent);
		// Without a current selection, moving back selects the last student and moving forward the
		// first. Otherwise the index wraps: with three students, index 0 and offset -1 gives (0 -
		// 1 + 3) % 3 = 2.
		var nextIndex = currentIndex < 0
			? (offset < 0 ? AvailableStudents.Count - 1 : 0)
			: (currentIndex + offset + AvailableStudents.Count) % AvailableStudents.Count;
		SelectedStudent = AvailableStudents[nextIndex];
	}

	private void AddField(ReportCardDesignerFieldViewModel field)
	{
		// Every field in allFields is subscribed, including fields on other pages, so edits are
		// saved whichever page is shown.
		field.PropertyChanged += OnFieldPropertyChanged;
		allFields.Add(field);
		if (IsFieldOnCurrentPage(field))
		{
			Fields.Add(field);
		}
	}

	private void RemoveField(ReportCardDesignerFieldViewModel field)
	{
		field.PropertyChanged -= OnFieldPropertyChanged;
		allFields.Remove(field);
		Fields.Remove(field);
	}

	private void ClearFieldCollection()
	{
		// Handlers are detached before clearing so removed fields can no longer trigger text
		// refreshes or SaveLayout.
		foreach (var field in allFields)
		{
			field.PropertyChanged -= OnFieldPropertyChanged;
		}

		allFields.Clear();
		Fields.Clear();
	}

	private void RefreshVisibleFields()
	{
		var previousField = SelectedField;
		Fields.Clear();
		foreach (var field in allFields.Where(IsFieldOnCurrentPage))
		{
			Fields.Add(field);
		}

		// The previous field stays selected only when field editing is available and it is on the
		// new page; without editing, nothing is selected.
		SelectedField = previousField is not null && IsFieldEditingAvailable && IsFieldOnCurrentPage(previousField)
			? previousField
			: IsFieldEditingAvailable ? Fields.FirstOrDefault() : null;
		OnPropertyChanged(nameof(LayoutStatus));
	}

	private bool IsFieldOnCurrentPage(ReportCardDesignerFieldViewModel field)
	{
		return field.TemplatePageIndex == TemplatePageIndex;
	}

	private void OnFieldPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (sender is not ReportCardDesignerFieldViewModel field)
		{
			return;
		}

		if (e.PropertyName == nameof(ReportCardDesignerFieldViewModel.TokenKey))
		{
			// A token change updates the label first, then the text, then saves, so the saved
			// layout holds the new label.
			field.Label = GetTokenLabelForFieldKey(field.TokenKey);
			RefreshFieldText(field);
			SaveLayout();
		}

		if (e.PropertyName == nameof(ReportCardDesignerFieldViewModel.TextCase))
		{
			RefreshFieldText(field);
			SaveLayout();
		}

		// These layout and style properties need only a save, since they do not change the
		// resolved text.
		if (e.PropertyName is nameof(ReportCardDesignerFieldViewModel.Width)
			or nameof(ReportCardDesignerFieldViewModel.Height)
			or nameof(ReportCardDesignerFieldViewModel.IsBold)
			or nameof(ReportCardDesignerFieldViewModel.FontSize)
			or nameof(ReportCardDesignerFieldViewModel.IsItalic)
			or nameof(ReportCardDesignerFieldViewModel.FontFamilyName)
			or nameof(ReportCardDesignerFieldViewModel.ForegroundHex)
			or nameof(ReportCardDesignerFieldViewModel.TextAlignmentName)
			or nameof(ReportCardDesignerFieldViewModel.TemplatePageIndex))
		{
			SaveLayout();
		}
	}

	private void RefreshAllFieldText()
	{
		foreach (var field in allFields)
		{
			RefreshFieldText(field);
		}
	}

	private void RefreshFieldText(ReportCardDesignerFieldViewModel field)
	{
		// The token is resolved first and the text case applied to the result, so case rules act
		// on the final value.
		field.DisplayText = ApplyTextCase(ResolveTokenValue(field.TokenKey), field.TextCase);
	}

	private static string ApplyTextCase(string value, string textCase)
	{
		return ReportCardDesignerFieldViewModel.NormalizeTextCase(textCase) switch
		{
			"All Caps" => value.ToUpper(CultureInfo.CurrentCulture),
			"Sentence Case" => ToSentenceCase(value),
			_ => value
		};
	}

	private static string ToSentenceCase(string value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return value;
		}

		// Lower-casing everything first means only the first letter of each sentence keeps a
		// capital. For example "HELLO. WORLD" becomes "Hello. World".
		var characters = value.ToLower(CultureInfo.CurrentCulture).ToCharArray();
		var capitalizeNext = true;
		for (var index = 0; index < characters.Length; index++)
		{
			if (char.IsLetter(characters[index]))
			{
				if (capitalizeNext)
				{
					characters[index] = char.ToUpper(characters[index], CultureInfo.CurrentCulture);
				}

				capitalizeNext = false;
				continue;
			}

			// A period, exclamation mark or question mark marks the next letter for a capital,
			// whatever spaces or digits come between them.
			if (characters[index] is '.' or '!' or '?')
			{
				capitalizeNext = true;
			}
		}

		return new string(characters);
	}

}
