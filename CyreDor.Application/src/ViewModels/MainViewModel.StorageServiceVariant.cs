/*
 * Holds the main window's observable state, built on a storage service and a name service, and
 * reacts to changes in that state. The generated property change handlers pass new values on to
 * dependent state: grade level and section go to every loaded grade level, and changes to
 * selection, link code or sync status refresh the subject-teacher link status. Closing the setup
 * popup saves state. Constructors differ in their quarter stores: the internal one puts a single
 * store into every quarter slot before activating quarter 0.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CyreDor.Application.Collections;
using CyreDor.Application.Messages;
using CyreDor.Core.Interfaces;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel(ICyreDorStorageService storageService, INameService nameService) : ObservableObject
{
	private readonly ICyreDorStorageService _storageService = storageService;
	private readonly BulkObservableCollection<string> _names = [];
	private bool _suppressStoredScoreDisplayRefresh;
	/// <summary>
	/// When set, toggling the additional grade still notifies the performance task adapters but
	/// skips the student refresh.
	/// </summary>
	private bool _suppressClassRecordComponentDisplayRefresh;
	private readonly INameService _nameService = nameService;

	[ObservableProperty]
	private BulkObservableCollection<Student> currentClassRecordStudents = [];

	[ObservableProperty]
	private Student? selectedStudent;

	[ObservableProperty]
	private int selectedQuarterIndex = -1;

	/// <summary>
	/// Handlers below treat a negative index as no class record selected, so the link status is
	/// only refreshed at zero or above.
	/// </summary>
	[ObservableProperty]
	private int selectedClassRecordIndex = -1;

	[ObservableProperty]
	private string selectedClassRecordQuarterPrefix = string.Empty;

	[ObservableProperty]
	private string selectedClassRecordDisplayQuarterPrefix = string.Empty;

	[ObservableProperty]
	private string subjectTeacherRecordLinkCode = string.Empty;

	[ObservableProperty]
	private string subjectTeacherRecordLinkStatus = "Paste the share code to sync this subject with the Subject Teacher Analytics app.";

	[ObservableProperty]
	private bool isSyncingSubjectTeacherRecordLink;

	[ObservableProperty]
	private string activeQuarterLabel = "Quarter 1";

	/// <summary>
	/// Starts from a fresh store labelled "Quarter 1", so the view is non-null before any quarter
	/// is activated.
	/// </summary>
	[ObservableProperty]
	private QuarterViewModel activeQuarterView = new(QuarterStoreData.Create(), "Quarter 1");

	[ObservableProperty]
	private string gradeLevel = string.Empty;

	[ObservableProperty]
	private string sectionName = string.Empty;

	[ObservableProperty]
	private string selectedQuarterCountOption = "4 Quarters";

	[ObservableProperty]
	private string pageTitle = "CyreDor";

	[ObservableProperty]
	private bool isSetupPopupOpen;

	[ObservableProperty]
	private bool shouldPromptMaximizeAfterSetup = true;

	[ObservableProperty]
	private bool isWrittenWorksComponentHidden;

	[ObservableProperty]
	private bool isPerformanceTasksComponentHidden;

	[ObservableProperty]
	private bool isQuarterlyAssessmentComponentHidden;

	[ObservableProperty]
	private bool isClassRecordAdditionalGradeEnabled;

	[ObservableProperty]
	private string selectedClassRecordComponent = "Written Works";

	/// <summary>
	/// The hint text and its draft both start from the same usage reference.
	/// </summary>
	[ObservableProperty]
	private string classRecordHpsHoverHintText = GetClassRecordHpsUsageReference();

	[ObservableProperty]
	private string classRecordHpsHoverHintDraft = GetClassRecordHpsUsageReference();

	[ObservableProperty]
	private bool hasUploadedNames;

	[ObservableProperty]
	private bool showUploadNamesHint;

	[ObservableProperty]
	private int visibleSubjectCount;

	[ObservableProperty]
	private bool isIntegratedSubjectPopupOpen;

	[ObservableProperty]
	private int visibleIntegratedSubSubjectCount;

	[ObservableProperty]
	private bool isSortPopupOpen;

	[ObservableProperty]
	private bool isSettingsPopupOpen;

	[ObservableProperty]
	private bool isRemarksPopupOpen;

	partial void OnCurrentClassRecordStudentsChanged(BulkObservableCollection<Student>? oldValue, BulkObservableCollection<Student> newValue)
	{
		// Treats a null assignment as an empty list, so the cache and count logic below never see
		// null.
		newValue ??= [];
		StudentTableCaches.InitializeAssessmentCellCache<object?>(newValue);
		// A non-null selection is kept when an empty list arrives. Otherwise the first student is
		// selected, or null if the list is empty. For a list of three students, the first is
		// selected and the status reads "Loaded 3 students."
		if (selectedStudent is null || newValue.Count > 0)
		{
			SelectedStudent = newValue.FirstOrDefault();
		}

		StatusMessage = newValue.Count == 0
			? "No students loaded."
			: $"Loaded {newValue.Count} students.";
		OnPropertyChanged(nameof(IsSelectedClassRecordScheduleQuarterHeaderBodyVisible));
		if (selectedClassRecordIndex >= 0)
		{
			UpdateSubjectTeacherRecordLinkStatus();
		}
	}

	partial void OnSelectedClassRecordQuarterPrefixChanged(string value)
	{
		// The display prefix is derived from both the raw prefix and the selected quarter index,
		// so the headers are refreshed after it is set.
		SelectedClassRecordDisplayQuarterPrefix = DisplayLabelFormatting.NormalizeQuarterLabel(value, SelectedQuarterIndex);
		RefreshClassRecordHeaderDisplays();
		OnPropertyChanged(nameof(IsSelectedClassRecordScheduleQuarterHeaderBodyVisible));
	}

	partial void OnSubjectTeacherRecordLinkCodeChanged(string value)
	{
		if (selectedClassRecordIndex >= 0)
		{
			UpdateSubjectTeacherRecordLinkStatus();
		}
	}

	partial void OnIsSyncingSubjectTeacherRecordLinkChanged(bool value)
	{
		if (selectedClassRecordIndex >= 0)
		{
			UpdateSubjectTeacherRecordLinkStatus();
		}
	}

	partial void OnGradeLevelChanged(string value)
	{
		// Copies the new grade level into each loaded grade level so they all share the active
		// class values. The school title is then notified because it depends on the grade level.
		foreach (var loadedGradeLevel in EnumerateLoadedGradeLevels())
		{
			loadedGradeLevel.ActiveClassGradeLevel = gradeLevel;
		}

		OnPropertyChanged(nameof(ClassRecordHeaderSchoolTitle));
		RefreshClassRecordHeaderDisplays();
	}

	partial void OnSectionNameChanged(string value)
	{
		foreach (var loadedGradeLevel in EnumerateLoadedGradeLevels())
		{
			loadedGradeLevel.ActiveClassSectionName = sectionName;
		}

		RefreshClassRecordHeaderDisplays();
	}

	partial void OnSelectedClassRecordIndexChanged(int value)
	{
		OnPropertyChanged(nameof(IsSelectedClassRecordScheduleQuarterHeaderBodyVisible));
		if (value >= 0)
		{
			UpdateSubjectTeacherRecordLinkStatus();
		}
	}

	partial void OnSelectedQuarterIndexChanged(int value)
	{
		OnPropertyChanged(nameof(IsSelectedClassRecordScheduleQuarterHeaderBodyVisible));
		// Unlike the other handlers, this one refreshes the link status whatever the class record
		// index is.
		UpdateSubjectTeacherRecordLinkStatus();
	}

	partial void OnSelectedQuarterCountOptionChanged(string value)
	{
		// When the root store was pasted, the option is forced back to the count derived from its
		// class records and counters. Writing the field rather than the property does not re-enter
		// this handler and raises no change notification.
		if (quarterStoreByIndex[0].IsRootPasted)
		{
			selectedQuarterCountOption = GetQuarterCountOptionLabel(GetVisibleQuarterCountFromCollection(quarterStoreByIndex[0].ClassRecords, quarterStoreByIndex[0].ClassRecordCounters));
			return;
		}

		var sanitizedOption = GetQuarterCountOptionLabel(GetVisibleQuarterCount());
		// An option that differs from the visible quarter count's label is replaced by that label,
		// and the quarter label refresh is skipped for that change.
		if (!string.Equals(selectedQuarterCountOption, sanitizedOption, StringComparison.Ordinal))
		{
			selectedQuarterCountOption = sanitizedOption;
			return;
		}

		RefreshActiveQuarterLabelForSelectedQuarter();
	}

	partial void OnPageTitleChanged(string value)
	{
		if (value is null || string.Equals(pageTitle, value, StringComparison.Ordinal))
		{
			return;
		}

		pageTitle = value;
	}

	partial void OnIsSetupPopupOpenChanged(bool value)
	{
		// Saves state only on close, so opening the popup writes nothing.
		if (!value)
		{
			PersistState();
		}
	}

	partial void OnHasUploadedNamesChanged(bool value)
	{
		if (value)
		{
			ShowUploadNamesHint = false;
		}
	}

	partial void OnVisibleSubjectCountChanged(int value)
	{
		RefreshVisibleSubjectCountFlags();
		// The hint shows only while no subject is visible and no names are uploaded. Uploading
		// names clears it through the handler above.
		ShowUploadNamesHint = value == 0 && !HasUploadedNames;
	}

	partial void OnVisibleIntegratedSubSubjectCountChanged(int value)
	{
		RefreshVisibleIntegratedSubSubjectCountFlags();
	}

	partial void OnIsClassRecordAdditionalGradeEnabledChanged(bool value)
	{
		NotifyPerformanceTaskComponentAdaptersFromPerformanceTaskSync();
		if (!_suppressClassRecordComponentDisplayRefresh)
		{
			RefreshStudentsForActiveClassRecordComponentChange();
		}
	}

	public MainViewModel() : this(new JsonCyreDorStorageService(), new LasNameService())
	{
	}

	internal MainViewModel(QuarterStoreData quarterStore)
		: this(new JsonCyreDorStorageService(), new LasNameService())
	{
		// Slot 0 and every active slot must point at the given store before ActivateQuarter(0)
		// reads them.
		quarterStoreByIndex[0] = quarterStore;
		for (var index = 0; index < activeQuarterStoreByIndex.Length; index++)
		{
			activeQuarterStoreByIndex[index] = quarterStore;
		}

		ActivateQuarter(0);
	}

	internal void OverrideSingleComponentAdapterForTesting(MainViewModelSingleComponentAdapter adapter)
	{
		// Replaces the whole adapter list with just this adapter, so only it serves as the current
		// adapter.
		componentAdapters = [adapter];
		componentAdapter = adapter;
	}
}
