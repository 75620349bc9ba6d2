/*
 * Prepares temporary report cards for printing. It pages the main view model's named students
 * across a fixed set of card slots. For each filled slot it builds one grade row per configured
 * subject for the chosen period, plus a rounded overall grade. It listens to the main view model's
 * properties and student collection, to integrated-subject changes, to each card's selected
 * student and to an attached profile, and re-raises change notifications for the labels derived
 * from them. Paging lives in one start index shared by the page commands, the layout change and
 * the student refresh. Each of those sets it, assigns students to cards, rebuilds the cards and
 * then announces the new paging state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels
{
    public partial class PrintHubViewModel : ObservableObject
    {
        /// <summary>
        /// Source of students, grade columns, subject names, period labels and grade/section text;
        /// it is observed for the lifetime of this view model.
        /// </summary>
        private readonly MainViewModel _mainViewModel;
        /// <summary>
        /// Null until AttachProfile runs; until then school, city and adviser show the "____"
        /// placeholder and logo paths are empty.
        /// </summary>
        private ProfileViewModel? _profileViewModel;
        /// <summary>
        /// The exact collection instance whose CollectionChanged is hooked. It starts as null! and
        /// is set in the constructor, so the null check in SubscribeToStudentsCollection covers the
        /// first call.
        /// </summary>
        private ObservableCollection<Student> _subscribedStudents = null!;
        /// <summary>
        /// Index into AvailableStudents of the student shown on the first card slot. It is not
        /// always a multiple of the page size, because RefreshAvailableStudents and the layout
        /// change can set it to Count minus the page size.
        /// </summary>
        private int _currentStartIndex;
        private const string CurrentLayoutKey = "Current";
        private const string A4LandscapeTwoCardsLayoutKey = "A4LandscapeTwoCards";

        /// <summary>
        /// Its CardsPerPage decides how many of the four card slots receive students; changes go
        /// through OnSelectedLayoutOptionChanged.
        /// </summary>
        [ObservableProperty]
        private PrintHubLayoutOption selectedLayoutOption = null!;

        /// <summary>
        /// When false, grades below 75 are left blank on the rows, yet they still count toward the
        /// card's overall grade, since that average is built from the unfiltered values.
        /// </summary>
        [ObservableProperty]
        private bool includeFailedGrades;

        public string PageTitle => "Temporary Card Printing";

        public string PageSubtitle => "Print learner temporary cards.";

        public string PrintSheetLabel => "Temporary Cards";

        /// <summary>
        /// Splitting on whitespace with empty entries removed and rejoining with one space
        /// collapses runs of spaces, so "  North   High " becomes "North High".
        /// </summary>
        public string SchoolName => string.Join(" ", DisplayOrPlaceholder(_profileViewModel?.SchoolName).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

        public string CityName => DisplayOrPlaceholder(_profileViewModel?.City);

        public string DivisionLogoPath => _profileViewModel?.DivisionLogoPath ?? string.Empty;

        public string SchoolLogoPath => _profileViewModel?.SchoolLogoPath ?? string.Empty;

        public string SchoolYearLabel => "School Year: " + DisplayOrPlaceholder(_profileViewModel?.SchoolYear);

        public string AdviserName => DisplayOrPlaceholder(BuildAdviserName());

        public string GradeSectionLabel => "Grade " + DisplayOrPlaceholder(_mainViewModel.GradeLevel) + " - " + DisplayOrPlaceholder(_mainViewModel.SectionName);

        public string GradesTitle => _mainViewModel.AcademicPeriodName + " Grades";

        public string PeriodSelectorLabel => "Select " + _mainViewModel.AcademicPeriodName;

        public string SelectedPeriodReportLabel => BuildSelectedPeriodReportLabel();

        public string SelectedSectionLabel => "Section: " + DisplayOrPlaceholder(_mainViewModel.SectionName);

        /// <summary>
        /// A null selection counts as the current layout, so the two flags never both read false.
        /// </summary>
        public bool IsCurrentLayoutSelected => SelectedLayoutOption?.Key != A4LandscapeTwoCardsLayoutKey;

        public bool IsA4LandscapeTwoCardsLayoutSelected => SelectedLayoutOption?.Key == A4LandscapeTwoCardsLayoutKey;

        public bool HasPreviousStudentPage => _currentStartIndex > 0;

        /// <summary>
        /// Example with 10 students and 4 per page: start 8 gives 8 + 4 &lt; 10, false, so page 3
        /// is the last.
        /// </summary>
        public bool HasNextStudentPage => _currentStartIndex + ActiveCardsPerPage < AvailableStudents.Count;

        /// <summary>
        /// Integer division of the start index by the page size; it yields 0 when there are no
        /// students.
        /// </summary>
        public int CurrentStudentPageIndex => AvailableStudents.Count == 0 ? 0 : _currentStartIndex / ActiveCardsPerPage;

        public int CurrentStudentPageNumber => AvailableStudents.Count == 0 ? 0 : (_currentStartIndex / ActiveCardsPerPage) + 1;

        /// <summary>
        /// Rounds up so a partial page still counts, e.g. 10 students at 4 per page gives
        /// Ceiling(2.5) = 3.
        /// </summary>
        public int TotalStudentPageCount => AvailableStudents.Count == 0
            ? 0
            : (int)Math.Ceiling(AvailableStudents.Count / (double)ActiveCardsPerPage);

        public string StudentPageLabel => $"{CurrentStudentPageNumber} of {TotalStudentPageCount}";

        /// <summary>
        /// No extension is added here. For example, period name "Quarter", selection "Quarter 2",
        /// grade "7" and section "Rose" give "TempCard_Quarter 2_Grade 7-Rose".
        /// </summary>
        public string SuggestedPdfFileName => "TempCard_" + BuildQuarterOrTermNoFilePart() + "_" + BuildGradeSectionFilePart();

        /// <summary>
        /// Clamps the layout's cards per page to between 1 and the number of card slots, and falls
        /// back to all slots when no layout is selected. Returning 1 with no slots keeps the page
        /// divisions away from zero.
        /// </summary>
        private int ActiveCardsPerPage => Cards.Count == 0
            ? 1
            : Math.Clamp(SelectedLayoutOption?.CardsPerPage ?? Cards.Count, 1, Cards.Count);

        /// <summary>
        /// Jumps to a zero-based page, clamping out-of-range requests. With 10 students at 4 per
        /// page, index 5 becomes 2, which sets start 8.
        /// </summary>
        public void GoToStudentPageIndex(int pageIndex)
        {
            if (Cards.Count == 0)
            {
                return;
            }

            // With no students the page count is 0, so Max keeps the clamp range at 0..0 instead
            // of 0..-1.
            var maxPageIndex = Math.Max(0, TotalStudentPageCount - 1);
            var targetPageIndex = Math.Clamp(pageIndex, 0, maxPageIndex);
            _currentStartIndex = targetPageIndex * ActiveCardsPerPage;
            AssignStudentsForCurrentPage();
            RefreshAllCards();
            OnPagingStateChanged();
        }

        /// <summary>
        /// The default is replaced in the constructor by the first period label if "Term 1" is not
        /// among the options; each change rebuilds the cards.
        /// </summary>
        [ObservableProperty]
        private string selectedPeriodOption = "Term 1";

        /// <summary>
        /// Filtered copy of the main student list that keeps only students with a non-blank name;
        /// paging indexes into this list.
        /// </summary>
        public ObservableCollection<Student> AvailableStudents { get; } = new();

        public ObservableCollection<string> PeriodOptions { get; } = new();

        public ObservableCollection<PrintHubLayoutOption> LayoutOptions { get; } = new();

        /// <summary>
        /// Exactly four card slots are created in the constructor; the layout only limits how many
        /// of them get a student.
        /// </summary>
        public ObservableCollection<PrintHubCardViewModel> Cards { get; } = new();

        public PrintHubViewModel(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;

            // The layout is selected before any card exists, so its change handler runs against
            // zero cards and assigns nothing. Period options are refreshed before the first card
            // build because RefreshCard reads SelectedPeriodOption.
            LayoutOptions.Add(new PrintHubLayoutOption(
                CurrentLayoutKey,
                "Version 1 - Long Portrait (4 cards)",
                "Current portrait A4 layout with four temporary cards per page.",
                4));
            LayoutOptions.Add(new PrintHubLayoutOption(
                A4LandscapeTwoCardsLayoutKey,
                "Version 2 - A4 Landscape (2 Cards)",
                "Landscape A4 layout with two temporary cards per page.",
                2));
            SelectedLayoutOption = LayoutOptions[0];
            Cards.Add(new PrintHubCardViewModel("Card 1"));
            Cards.Add(new PrintHubCardViewModel("Card 2"));
            Cards.Add(new PrintHubCardViewModel("Card 3"));
            Cards.Add(new PrintHubCardViewModel("Card 4"));

            // Lets a student picked by hand on a single card rebuild only that card.
            foreach (var card in Cards)
            {
                card.PropertyChanged += OnCardPropertyChanged;
            }

            // Any add, remove or replace in the integrated-subject definitions changes how grades
            // are combined, so every card is rebuilt.
            _mainViewModel.IntegratedSubjects.CollectionChanged += (_, _) => RefreshAllCards();
            // The Students property can be replaced with a new collection;
            // OnMainViewModelPropertyChanged moves this subscription when that happens.
            SubscribeToStudentsCollection(_mainViewModel.Students);
            _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;

            RefreshPeriodOptions();
            RefreshAvailableStudents();
            RefreshAllCards();
        }

        /// <summary>
        /// Attaching the same instance again does nothing, which avoids a second handler. A
        /// different instance first detaches the old one, and then every profile-derived property
        /// is announced.
        /// </summary>
        public void AttachProfile(ProfileViewModel profileViewModel)
        {
            if (ReferenceEquals(_profileViewModel, profileViewModel))
            {
                return;
            }

            if (_profileViewModel != null)
            {
                _profileViewModel.PropertyChanged -= OnProfileViewModelPropertyChanged;
            }

            _profileViewModel = profileViewModel;
            _profileViewModel.PropertyChanged += OnProfileViewModelPropertyChanged;
            NotifyProfileDisplayChanged();
        }

        /// <summary>
        /// Command availability follows HasPreviousStudentPage. The guard repeats that check for
        /// direct calls. The step back is floored at 0, e.g. start 2 with 4 per page becomes 0.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanShowPreviousStudents))]
        private void ShowPreviousStudents()
        {
            if (!CanShowPreviousStudents())
            {
                return;
            }

            _currentStartIndex = Math.Max(0, _currentStartIndex - ActiveCardsPerPage);
            AssignStudentsForCurrentPage();
            RefreshAllCards();
            OnPagingStateChanged();
        }

        [RelayCommand(CanExecute = nameof(CanShowNextStudents))]
        private void ShowNextStudents()
        {
            if (!CanShowNextStudents())
            {
                return;
            }

            // Advances one page but caps at the last student index, so the start never points past
            // the list: 10 students, start 4 and 4 per page give Min(9, 8) = 8.
            _currentStartIndex = Math.Min(Math.Max(0, AvailableStudents.Count - 1), _currentStartIndex + ActiveCardsPerPage);
            AssignStudentsForCurrentPage();
            RefreshAllCards();
            OnPagingStateChanged();
        }

        private bool CanShowPreviousStudents()
        {
            return HasPreviousStudentPage;
        }

        private bool CanShowNextStudents()
        {
            return HasNextStudentPage;
        }

        /// <summary>
        /// Only a change of the card's SelectedStudent rebuilds it; other card property changes are
        /// ignored.
        /// </summary>
        private void OnCardPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(PrintHubCardViewModel.SelectedStudent))
            {
                return;
            }

            if (sender is not PrintHubCardViewModel card)
            {
                return;
            }

            RefreshCard(card);
        }

        /// <summary>
        /// Item changes during a bulk update are skipped; the switch of IsBulkUpdatingStudents back
        /// to false triggers one full refresh instead.
        /// </summary>
        private void OnStudentsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (_mainViewModel.IsBulkUpdatingStudents)
            {
                return;
            }

            RefreshAvailableStudents();
            RefreshAllCards();
        }

        private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The period-count option changes the tab labels and whether a fourth period exists,
            // so the options and every period-dependent label are refreshed.
            if (e.PropertyName == nameof(MainViewModel.SelectedQuarterCountOption))
            {
                RefreshPeriodOptions();
                OnPropertyChanged(nameof(GradesTitle));
                OnPropertyChanged(nameof(PeriodSelectorLabel));
                OnPropertyChanged(nameof(SelectedPeriodReportLabel));
                OnPropertyChanged(nameof(SuggestedPdfFileName));
            }

            if (e.PropertyName == nameof(MainViewModel.Students))
            {
                // Rehooks to the replacement collection even during a bulk update, so later item
                // changes are still seen.
                SubscribeToStudentsCollection(_mainViewModel.Students);
                if (_mainViewModel.IsBulkUpdatingStudents)
                {
                    return;
                }

                RefreshAvailableStudents();
                RefreshAllCards();
            }

            if (e.PropertyName == nameof(MainViewModel.SectionName))
            {
                OnPropertyChanged(nameof(SelectedSectionLabel));
                OnPropertyChanged(nameof(GradeSectionLabel));
                OnPropertyChanged(nameof(SuggestedPdfFileName));
            }

            if (e.PropertyName == nameof(MainViewModel.GradeLevel))
            {
                OnPropertyChanged(nameof(GradeSectionLabel));
                OnPropertyChanged(nameof(SuggestedPdfFileName));
            }

            // The end of a bulk update catches up on every student change that was skipped while
            // it ran.
            if (e.PropertyName == nameof(MainViewModel.IsBulkUpdatingStudents) &&
                !_mainViewModel.IsBulkUpdatingStudents)
            {
                RefreshAvailableStudents();
                RefreshAllCards();
            }

            // Any of the twenty subject names changing can add, remove or rename card rows.
            if (e.PropertyName is nameof(MainViewModel.Subject1Name)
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
                RefreshAllCards();
            }
        }

        /// <summary>
        /// Moves the CollectionChanged handler to a new collection instance. The same instance is a
        /// no-op, so the handler is never attached twice.
        /// </summary>
        private void SubscribeToStudentsCollection(ObservableCollection<Student> students)
        {
            if (ReferenceEquals(_subscribedStudents, students))
            {
                return;
            }

            if (_subscribedStudents != null)
            {
                _subscribedStudents.CollectionChanged -= OnStudentsCollectionChanged;
            }

            _subscribedStudents = students;
            _subscribedStudents.CollectionChanged += OnStudentsCollectionChanged;
        }

        /// <summary>
        /// Only the profile fields that feed the displayed labels trigger notifications.
        /// </summary>
        private void OnProfileViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(ProfileViewModel.SchoolName)
                or nameof(ProfileViewModel.SchoolYear)
                or nameof(ProfileViewModel.City)
                or nameof(ProfileViewModel.DivisionLogoPath)
                or nameof(ProfileViewModel.SchoolLogoPath)
                or nameof(ProfileViewModel.FirstName)
                or nameof(ProfileViewModel.LastName)
                or nameof(ProfileViewModel.MiddleInitial))
            {
                NotifyProfileDisplayChanged();
            }
        }

        private void NotifyProfileDisplayChanged()
        {
            OnPropertyChanged(nameof(SchoolName));
            OnPropertyChanged(nameof(CityName));
            OnPropertyChanged(nameof(DivisionLogoPath));
            OnPropertyChanged(nameof(SchoolLogoPath));
            OnPropertyChanged(nameof(SchoolYearLabel));
            OnPropertyChanged(nameof(AdviserName));
        }

        /// <summary>
        /// The first three period labels are always offered and the fourth only when its tab is
        /// shown. If the current choice disappears, for example a fourth period after switching to
        /// three, the first option is selected, and that selection rebuilds the cards.
        /// </summary>
        private void RefreshPeriodOptions()
        {
            PeriodOptions.Clear();
            PeriodOptions.Add(_mainViewModel.Quarter1TabLabel);
            PeriodOptions.Add(_mainViewModel.Quarter2TabLabel);
            PeriodOptions.Add(_mainViewModel.Quarter3TabLabel);

            if (_mainViewModel.ShowQuarter4Tab)
            {
                PeriodOptions.Add(_mainViewModel.Quarter4TabLabel);
            }

            if (!PeriodOptions.Contains(SelectedPeriodOption))
            {
                SelectedPeriodOption = PeriodOptions.FirstOrDefault() ?? _mainViewModel.Quarter1TabLabel;
            }
        }

        /// <summary>
        /// Rebuilds the filtered list and keeps the start index in range, but leaves card contents
        /// alone; callers follow it with RefreshAllCards. An empty list resets to the first page
        /// with every card cleared.
        /// </summary>
        private void RefreshAvailableStudents()
        {
            AvailableStudents.Clear();

            foreach (var student in _mainViewModel.Students
                         .Where(student => !string.IsNullOrWhiteSpace(student.Name)))
            {
                AvailableStudents.Add(student);
            }

            if (AvailableStudents.Count == 0)
            {
                _currentStartIndex = 0;
                AssignStudentsForCurrentPage();
                OnPagingStateChanged();
                return;
            }

            // Example: start 8 and the list shrinks to 6 students at 4 per page; 8 > 5, so start
            // becomes 2 and the page shows students 2 to 5.
            if (_currentStartIndex > AvailableStudents.Count - 1)
            {
                _currentStartIndex = Math.Max(0, AvailableStudents.Count - ActiveCardsPerPage);
            }

            AssignStudentsForCurrentPage();
            OnPagingStateChanged();
        }

        /// <summary>
        /// Slot i gets the student at start + i only if i is below the active page size and the
        /// index exists; every other slot is cleared. With 2 per page, start 2 and 3 students: slot
        /// 0 gets student 2 and slots 1 to 3 are null.
        /// </summary>
        private void AssignStudentsForCurrentPage()
        {
            for (var i = 0; i < Cards.Count; i++)
            {
                var studentIndex = _currentStartIndex + i;
                Cards[i].SelectedStudent = i < ActiveCardsPerPage && studentIndex < AvailableStudents.Count
                    ? AvailableStudents[studentIndex]
                    : null;
            }
        }

        /// <summary>
        /// Raises every paging-derived property and refreshes the page commands' CanExecute, so the
        /// buttons enable or disable after each move.
        /// </summary>
        private void OnPagingStateChanged()
        {
            OnPropertyChanged(nameof(HasPreviousStudentPage));
            OnPropertyChanged(nameof(HasNextStudentPage));
            OnPropertyChanged(nameof(CurrentStudentPageNumber));
            OnPropertyChanged(nameof(TotalStudentPageCount));
            OnPropertyChanged(nameof(StudentPageLabel));
            ShowPreviousStudentsCommand.NotifyCanExecuteChanged();
            ShowNextStudentsCommand.NotifyCanExecuteChanged();
        }

        private void RefreshAllCards()
        {
            foreach (var card in Cards)
            {
                RefreshCard(card);
            }
        }

        /// <summary>
        /// Rows and overall grade are cleared first, so a card with no student or no grades for the
        /// period ends up blank.
        /// </summary>
        private void RefreshCard(PrintHubCardViewModel card)
        {
            card.GradeRows.Clear();
            card.FinalGradeText = string.Empty;
            card.FinalGradeRemarksText = string.Empty;

            if (card.SelectedStudent is not Student student)
            {
                return;
            }

            var grades = GetSelectedQuarterGrades(student);

            if (grades is null)
            {
                return;
            }

            var subjects = GetConfiguredSubjects();
            var validCardGrades = new List<double>();

            foreach (var subject in subjects)
            {
                // An integrated subject is tied to the subject whose index equals its
                // MainSubjectIndex.
                var integratedSubject = _mainViewModel.IntegratedSubjects
                    .FirstOrDefault(definition => definition.MainSubjectIndex == subject.SubjectIndex);
                var cardSubjectGrade = GetCardSubjectGrade(grades, subject.SubjectIndex, integratedSubject);
                // A missing grade, or a grade below 75 while failed grades are hidden, shows as an
                // empty grade with empty remarks.
                var displayGrade = cardSubjectGrade.HasValue && (IncludeFailedGrades || cardSubjectGrade.Value >= 75)
                    ? cardSubjectGrade.Value
                    : (double?)null;
                // Plain subjects keep up to two decimals (89.456 shows as "89.46"); integrated
                // subjects were already rounded, so they show as whole numbers.
                var gradeText = displayGrade is not null
                    ? displayGrade.Value.ToString(integratedSubject is null ? "0.##" : "0")
                    : string.Empty;
                // True when this subject's index falls inside any integrated subject's sub-subject
                // range. Such rows are still printed but are kept out of the overall average.
                var hasSubSubjectGrade = _mainViewModel.IntegratedSubjects
                    .Any(definition => subject.SubjectIndex >= definition.StartIndex
                        && subject.SubjectIndex < definition.StartIndex + definition.SubSubjectNames.Count);

                // Only grades that exist, are not sub-subject columns and are not from an
                // integrated subject excluded from the final grade enter the average.
                if (cardSubjectGrade.HasValue && !hasSubSubjectGrade && (integratedSubject is null || integratedSubject.IsIncludedInFinalGrade))
                {
                    validCardGrades.Add(cardSubjectGrade.Value);
                }

                card.GradeRows.Add(new PrintCardGradeRow
                {
                    SubjectName = subject.SubjectName,
                    GradeText = gradeText,
                    RemarksText = displayGrade is null ? string.Empty : displayGrade.Value >= 75 ? "Passed" : "Failed"
                });
            }

            if (validCardGrades.Count == 0)
            {
                return;
            }

            // Half values round away from zero, e.g. an average of 74.5 becomes 75 and is marked
            // "Passed".
            var finalGrade = Math.Round(validCardGrades.Average(), MidpointRounding.AwayFromZero);
            card.FinalGradeText = finalGrade.ToString("0");
            card.FinalGradeRemarksText = finalGrade >= 75 ? "Passed" : "Failed";
        }

        /// <summary>
        /// Indexes beyond the grade list read as null. A plain subject returns its raw grade. An
        /// integrated subject returns its own grade rounded if present. Otherwise it returns the
        /// rounded mean of its sub-subject grades, e.g. 80 and 85 give 82.5, which rounds to 83. It
        /// returns null if there are no sub-subjects or if any sub-subject grade is missing.
        /// </summary>
        private static double? GetCardSubjectGrade(
            ObservableCollection<double?> grades,
            int subjectIndex,
            IntegratedSubjectDefinition? integratedSubject)
        {
            var mainSubjectGrade = subjectIndex < grades.Count ? grades[subjectIndex] : null;

            if (integratedSubject is null)
            {
                return mainSubjectGrade;
            }

            if (mainSubjectGrade is not null)
            {
                return Math.Round(mainSubjectGrade.Value, MidpointRounding.AwayFromZero);
            }

            var subSubjectGrades = Enumerable.Range(integratedSubject.StartIndex, integratedSubject.SubSubjectNames.Count)
                .Select(index => index < grades.Count ? grades[index] : null)
                .ToArray();

            if (subSubjectGrades.Length == 0 || subSubjectGrades.Any(grade => grade is null))
            {
                return null;
            }

            return Math.Round(subSubjectGrades.Average(grade => grade!.Value), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Matches the selection against the tab labels in order, so the first equal label wins.
        /// The fourth set is used only while its tab is shown, and any unmatched selection falls
        /// back to the first period's grades.
        /// </summary>
        private ObservableCollection<double?>? GetSelectedQuarterGrades(Student student)
        {
            if (SelectedPeriodOption == _mainViewModel.Quarter1TabLabel)
            {
                return student.Q1;
            }

            if (SelectedPeriodOption == _mainViewModel.Quarter2TabLabel)
            {
                return student.Q2;
            }

            if (SelectedPeriodOption == _mainViewModel.Quarter3TabLabel)
            {
                return student.Q3;
            }

            if (_mainViewModel.ShowQuarter4Tab && SelectedPeriodOption == _mainViewModel.Quarter4TabLabel)
            {
                return student.Q4;
            }

            return student.Q1;
        }

        /// <summary>
        /// The index is each name's position from 0 to 19, taken before blank names are filtered
        /// out, so it stays aligned with the grade columns. For example, "Math", "" and "Science"
        /// yield (0, Math) and (2, Science).
        /// </summary>
        private IReadOnlyList<(int SubjectIndex, string SubjectName)> GetConfiguredSubjects()
        {
            return new[]
            {
                _mainViewModel.Subject1Name,
                _mainViewModel.Subject2Name,
                _mainViewModel.Subject3Name,
                _mainViewModel.Subject4Name,
                _mainViewModel.Subject5Name,
                _mainViewModel.Subject6Name,
                _mainViewModel.Subject7Name,
                _mainViewModel.Subject8Name,
                _mainViewModel.Subject9Name,
                _mainViewModel.Subject10Name,
                _mainViewModel.Subject11Name,
                _mainViewModel.Subject12Name,
                _mainViewModel.Subject13Name,
                _mainViewModel.Subject14Name,
                _mainViewModel.Subject15Name,
                _mainViewModel.Subject16Name,
                _mainViewModel.Subject17Name,
                _mainViewModel.Subject18Name,
                _mainViewModel.Subject19Name,
                _mainViewModel.Subject20Name
            }
                .Select((name, index) => (SubjectIndex: index, SubjectName: name?.Trim() ?? string.Empty))
                .Where(subject => !string.IsNullOrEmpty(subject.SubjectName))
                .ToList();
        }

        /// <summary>
        /// Blank or null values become the "____" placeholder; other values are trimmed.
        /// </summary>
        private static string DisplayOrPlaceholder(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? "____" : value.Trim();
        }

        /// <summary>
        /// Case-insensitive substring test on the selected period-count option.
        /// </summary>
        private bool IsTrimesterSystem
        {
            get
            {
                return _mainViewModel.SelectedQuarterCountOption.Contains("Trimester", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A trimester setup gives "Term" plus the digits from the selection. Otherwise "1" to "4"
        /// become an ordinal word before the period name, e.g. "Third Quarter". Any other digit
        /// string, such as "12", gives just the period name.
        /// </summary>
        private string BuildSelectedPeriodReportLabel()
        {
            var periodNumber = ExtractPeriodNumber(SelectedPeriodOption);

            if (IsTrimesterSystem)
            {
                return string.IsNullOrWhiteSpace(periodNumber)
                    ? "Term"
                    : "Term " + periodNumber;
            }

            return periodNumber switch
            {
                "1" => "First " + _mainViewModel.AcademicPeriodName,
                "2" => "Second " + _mainViewModel.AcademicPeriodName,
                "3" => "Third " + _mainViewModel.AcademicPeriodName,
                "4" => "Fourth " + _mainViewModel.AcademicPeriodName,
                _ => _mainViewModel.AcademicPeriodName
            };
        }

        /// <summary>
        /// A trailing dot on the middle initial is stripped and one dot is added back, so "A", "B."
        /// and "C" give "A B. C". A missing part only leaves spaces, which the final Trim removes
        /// at the ends.
        /// </summary>
        private string BuildAdviserName()
        {
            if (_profileViewModel is null)
            {
                return string.Empty;
            }

            var first = (_profileViewModel.FirstName ?? string.Empty).Trim();
            var middle = (_profileViewModel.MiddleInitial ?? string.Empty).Trim().TrimEnd('.');
            var last = (_profileViewModel.LastName ?? string.Empty).Trim();
            var middlePart = string.IsNullOrWhiteSpace(middle) ? string.Empty : " " + middle + ".";

            return (first + middlePart + " " + last).Trim();
        }

        /// <summary>
        /// Concatenates every digit in the text, not only the first number, so "Q2 (2nd)" yields
        /// "22"; null or digit-free text yields an empty string.
        /// </summary>
        private static string ExtractPeriodNumber(string? value)
        {
            var digits = new StringBuilder();
            foreach (var c in value ?? string.Empty)
            {
                if (char.IsDigit(c))
                {
                    digits.Append(c);
                }
            }

            return digits.ToString();
        }

        /// <summary>
        /// Uses "&lt;period name&gt; No." when the selection has no digits; otherwise the period
        /// name and its digits.
        /// </summary>
        private string BuildQuarterOrTermNoFilePart()
        {
            var periodNumber = ExtractPeriodNumber(SelectedPeriodOption);
            var periodName = _mainViewModel.AcademicPeriodName;
            return SanitizeFilePart(string.IsNullOrWhiteSpace(periodNumber)
                ? periodName + " No."
                : periodName + " " + periodNumber);
        }

        /// <summary>
        /// Blank grade or section values fall back to the same "____" placeholder used on screen.
        /// </summary>
        private string BuildGradeSectionFilePart()
        {
            var gradeLevel = string.IsNullOrWhiteSpace(_mainViewModel.GradeLevel)
                ? "Grade ____"
                : "Grade " + _mainViewModel.GradeLevel.Trim();
            var section = string.IsNullOrWhiteSpace(_mainViewModel.SectionName)
                ? "____"
                : _mainViewModel.SectionName.Trim();

            return SanitizeFilePart(gradeLevel + "-" + section);
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with a hyphen, e.g. "Grade
        /// 7/8" becomes "Grade 7-8".
        /// </summary>
        private static string SanitizeFilePart(string value)
        {
            var invalidCharacters = Path.GetInvalidFileNameChars();
            var sanitized = value;

            foreach (var invalidCharacter in invalidCharacters)
            {
                sanitized = sanitized.Replace(invalidCharacter, '-');
            }

            return sanitized;
        }

        /// <summary>
        /// The grade rows, the report label and the file name all depend on the chosen period.
        /// </summary>
        partial void OnSelectedPeriodOptionChanged(string value)
        {
            RefreshAllCards();
            OnPropertyChanged(nameof(SelectedPeriodReportLabel));
            OnPropertyChanged(nameof(SuggestedPdfFileName));
        }

        /// <summary>
        /// Students are reassigned because the page size changed; switching from four cards to two
        /// clears slots 3 and 4. The start index is pulled back only if it lies past the last
        /// student.
        /// </summary>
        partial void OnSelectedLayoutOptionChanged(PrintHubLayoutOption value)
        {
            if (AvailableStudents.Count > 0 && _currentStartIndex > AvailableStudents.Count - 1)
            {
                _currentStartIndex = Math.Max(0, AvailableStudents.Count - ActiveCardsPerPage);
            }

            AssignStudentsForCurrentPage();
            RefreshAllCards();
            OnPropertyChanged(nameof(IsCurrentLayoutSelected));
            OnPropertyChanged(nameof(IsA4LandscapeTwoCardsLayoutSelected));
            OnPagingStateChanged();
        }

        /// <summary>
        /// Only the displayed grades and remarks change; the overall grade is computed the same way
        /// either way.
        /// </summary>
        partial void OnIncludeFailedGradesChanged(bool value)
        {
            RefreshAllCards();
        }
    }
}
