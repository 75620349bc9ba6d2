/*
 * Turns the main view model's students and grades into printable temporary cards. Students with a
 * name are copied into AvailableStudents and paged across a fixed set of four card view models.
 * _currentStartIndex marks the first student on the current page, and the chosen layout decides
 * how many of the cards are filled. Each card's grade rows and final grade are rebuilt from the
 * selected period's grade list whenever its student, the period, the subjects or the failed-grade
 * option changes. Event handlers on the main view model, its students collection, its integrated
 * subjects, the attached profile and each card keep the header labels, paging state and suggested
 * PDF file name current.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace CyreDor.Application.ViewModels
{
    public partial class PrintHubViewModel : ObservableObject
    {
        /// <summary>
        /// Supplies students, subject names, period labels, grade level and section; it is set once
        /// in the constructor and never replaced.
        /// </summary>
        private readonly MainViewModel _mainViewModel;
        /// <summary>
        /// Stays null until AttachProfile is called, and until then every header property shows its
        /// placeholder or an empty logo path.
        /// </summary>
        private ProfileViewModel? _profileViewModel;
        /// <summary>
        /// Records which students collection instance has OnStudentsCollectionChanged attached, so
        /// the handler can be detached when MainViewModel.Students is swapped for a new collection.
        /// </summary>
        private ObservableCollection<Student>? _subscribedStudents;
        /// <summary>
        /// Index into AvailableStudents of the first student on the current page; page numbers come
        /// from dividing it by ActiveCardsPerPage.
        /// </summary>
        private int _currentStartIndex;

        /// <summary>
        /// Only the landscape key is checked anywhere, so a null selection or any other key counts
        /// as the current portrait layout.
        /// </summary>
        private const string CurrentLayoutKey = "Current";
        private const string A4LandscapeTwoCardsLayoutKey = "A4LandscapeTwoCards";

        /// <summary>
        /// If this default is not one of the main view model's period labels, RefreshPeriodOptions
        /// replaces it with the first label.
        /// </summary>
        [ObservableProperty]
        private string selectedPeriodOption = "Term 1";

        [ObservableProperty]
        private PrintHubLayoutOption? selectedLayoutOption;

        /// <summary>
        /// When false, a missing grade or one below 75 is left blank on the card, but the raw grade
        /// still counts toward the final average.
        /// </summary>
        [ObservableProperty]
        private bool includeFailedGrades;

        public string PageTitle => "Temporary Card Printing";

        public string PageSubtitle => "Print learner temporary cards.";

        public string PrintSheetLabel => "Temporary Cards";

        /// <summary>
        /// Splitting with a null separator splits on any whitespace, and rejoining with single
        /// spaces collapses runs of spaces, so "  North   High " becomes "North High".
        /// </summary>
        public string SchoolName => string.Join(" ", DisplayOrPlaceholder(_profileViewModel?.SchoolName)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

        public string CityName => DisplayOrPlaceholder(_profileViewModel?.City);

        public string DivisionLogoPath => _profileViewModel?.DivisionLogoPath ?? string.Empty;

        public string SchoolLogoPath => _profileViewModel?.SchoolLogoPath ?? string.Empty;

        public string SchoolYearLabel => $"School Year: {DisplayOrPlaceholder(_profileViewModel?.SchoolYear)}";

        public string AdviserName => DisplayOrPlaceholder(BuildAdviserName());

        public string GradeSectionLabel => $"Grade {DisplayOrPlaceholder(_mainViewModel.GradeLevel)} - {DisplayOrPlaceholder(_mainViewModel.SectionName)}";

        public string GradesTitle => $"{_mainViewModel.AcademicPeriodName} Grades";

        public string PeriodSelectorLabel => $"Select {_mainViewModel.AcademicPeriodName}";

        public string SelectedPeriodReportLabel => BuildSelectedPeriodReportLabel();

        public string SelectedSectionLabel => $"Section: {DisplayOrPlaceholder(_mainViewModel.SectionName)}";

        /// <summary>
        /// A null SelectedLayoutOption makes this true and IsA4LandscapeTwoCardsLayoutSelected
        /// false.
        /// </summary>
        public bool IsCurrentLayoutSelected => SelectedLayoutOption?.Key != A4LandscapeTwoCardsLayoutKey;

        public bool IsA4LandscapeTwoCardsLayoutSelected => SelectedLayoutOption?.Key == A4LandscapeTwoCardsLayoutKey;

        public bool HasPreviousStudentPage => _currentStartIndex > 0;

        /// <summary>
        /// With 10 students, 4 cards per page and a start of 8, 8 + 4 = 12 is not below 10, so no
        /// next page is reported.
        /// </summary>
        public bool HasNextStudentPage => _currentStartIndex + ActiveCardsPerPage < AvailableStudents.Count;

        /// <summary>
        /// Integer division rounds down, so a start of 6 with 4 cards per page gives page index 1.
        /// </summary>
        public int CurrentStudentPageIndex => AvailableStudents.Count == 0
            ? 0
            : _currentStartIndex / ActiveCardsPerPage;

        public int CurrentStudentPageNumber => AvailableStudents.Count == 0
            ? 0
            : (_currentStartIndex / ActiveCardsPerPage) + 1;

        /// <summary>
        /// With 10 students, 4 per page gives Ceiling(2.5) = 3 pages and 2 per page gives 5; with
        /// no students it is 0 rather than 1.
        /// </summary>
        public int TotalStudentPageCount => AvailableStudents.Count == 0
            ? 0
            : (int)Math.Ceiling(AvailableStudents.Count / (double)ActiveCardsPerPage);

        public string StudentPageLabel => $"{CurrentStudentPageNumber} of {TotalStudentPageCount}";

        /// <summary>
        /// With period name "Quarter", option "Quarter 2", grade "7" and section "Rose", this gives
        /// "TempCard_Quarter 2_Grade 7-Rose"; no extension is added.
        /// </summary>
        public string SuggestedPdfFileName => $"TempCard_{BuildQuarterOrTermNoFilePart()}_{BuildGradeSectionFilePart()}";

        /// <summary>
        /// The layout's CardsPerPage is clamped between 1 and the number of cards, a null layout
        /// uses every card, and no cards yields 1 so the paging divisions never divide by zero. For
        /// example, the landscape layout gives 2, and a layout asking for 6 gets 4.
        /// </summary>
        private int ActiveCardsPerPage => Cards.Count == 0
            ? 1
            : Math.Clamp(SelectedLayoutOption?.CardsPerPage ?? Cards.Count, 1, Cards.Count);

        public ObservableCollection<Student> AvailableStudents { get; } = new();

        public ObservableCollection<string> PeriodOptions { get; } = new();

        public ObservableCollection<PrintHubLayoutOption> LayoutOptions { get; } = new();

        /// <summary>
        /// Always the four cards made in the constructor; when a layout uses fewer,
        /// AssignStudentsForCurrentPage sets the extra cards' student to null.
        /// </summary>
        public ObservableCollection<PrintHubCardViewModel> Cards { get; } = new();

        public PrintHubViewModel(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;

            // Options are added before SelectedLayoutOption is set, and setting it runs
            // OnSelectedLayoutOptionChanged. At that point Cards and AvailableStudents are still
            // empty, so the handler only raises notifications.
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
            
            // Subscribed before any student is assigned, so that every later SelectedStudent
            // assignment rebuilds that card through OnCardPropertyChanged.
            foreach (var card in Cards) card.PropertyChanged += OnCardPropertyChanged;

            // Adding or removing an integrated subject definition changes grade rounding,
            // formatting and the final average, so every card is rebuilt.
            _mainViewModel.IntegratedSubjects.CollectionChanged += (_, _) => RefreshAllCards();

            SubscribeToStudentsCollection(_mainViewModel.Students);
            _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;

            // Period options come first so SelectedPeriodOption is a valid label before any card
            // reads grades; students are then placed on cards before the final full refresh.
            RefreshPeriodOptions();
            RefreshAvailableStudents();
            RefreshAllCards();
        }

        /// <summary>
        /// Passing the same instance again does nothing. A previous profile is unsubscribed so only
        /// one profile drives the header, and header notifications are raised at once so the view
        /// shows the new values.
        /// </summary>
        public void AttachProfile(ProfileViewModel profileViewModel)
        {
            if (ReferenceEquals(_profileViewModel, profileViewModel))
                return;

            if (_profileViewModel != null)
            {
                _profileViewModel.PropertyChanged -= OnProfileViewModelPropertyChanged;
            }

            _profileViewModel = profileViewModel;
            _profileViewModel.PropertyChanged += OnProfileViewModelPropertyChanged;

            NotifyProfileDisplayChanged();
        }

        /// <summary>
        /// The guard repeats the CanExecute check so a direct Execute on the command leaves the
        /// page unchanged. The start moves back one page and is clamped at zero; for example, a
        /// start of 2 with 4 cards per page goes to 0.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanShowPreviousStudents))]
        private void ShowPreviousStudents()
        {
            if (!CanShowPreviousStudents())
                return;

            _currentStartIndex = Math.Max(0, _currentStartIndex - ActiveCardsPerPage);
            AssignStudentsForCurrentPage();
            RefreshAllCards();
            OnPagingStateChanged();
        }

        [RelayCommand(CanExecute = nameof(CanShowNextStudents))]
        private void ShowNextStudents()
        {
            if (!CanShowNextStudents())
                return;

            // Caps the start at the last student's index, so with 10 students and 4 cards per page
            // a start of 4 moves to 8.
            var maxStart = Math.Max(0, AvailableStudents.Count - 1);
            _currentStartIndex = Math.Min(maxStart, _currentStartIndex + ActiveCardsPerPage);
            AssignStudentsForCurrentPage();
            RefreshAllCards();
            OnPagingStateChanged();
        }

        /// <summary>
        /// The requested page is clamped to the existing pages, and with no students the maximum is
        /// 0, so the start becomes 0. For example, with 10 students and 4 per page, page 7 clamps
        /// to 2 and the start becomes 8.
        /// </summary>
        public void GoToStudentPageIndex(int pageIndex)
        {
            if (Cards.Count == 0)
                return;

            var maxPageIndex = Math.Max(0, TotalStudentPageCount - 1);
            var clampedPageIndex = Math.Clamp(pageIndex, 0, maxPageIndex);
            _currentStartIndex = clampedPageIndex * ActiveCardsPerPage;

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
        /// Only a change of SelectedStudent rebuilds the card, and only the card that raised the
        /// event is rebuilt.
        /// </summary>
        private void OnCardPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PrintHubCardViewModel.SelectedStudent))
            {
                if (sender is PrintHubCardViewModel card) RefreshCard(card);
            }
        }

        /// <summary>
        /// Collection events are ignored during a bulk update; the refresh happens once when
        /// IsBulkUpdatingStudents turns false.
        /// </summary>
        private void OnStudentsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (_mainViewModel.IsBulkUpdatingStudents)
                return;

            RefreshAvailableStudents();
            RefreshAllCards();
        }

        private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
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
                // Resubscribes even during a bulk update, so later collection events come from the
                // new collection and not the old one.
                SubscribeToStudentsCollection(_mainViewModel.Students);
                if (_mainViewModel.IsBulkUpdatingStudents)
                    return;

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

            // Only the change back to false acts, giving one refresh for the whole batch of
            // student changes.
            if (e.PropertyName == nameof(MainViewModel.IsBulkUpdatingStudents) &&
                !_mainViewModel.IsBulkUpdatingStudents)
            {
                RefreshAvailableStudents();
                RefreshAllCards();
            }

            // A change to any of the twenty subject names rebuilds every card, because
            // GetConfiguredSubjects drops blank names and that changes the rows shown.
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
                or nameof(MainViewModel.Subject11Name)
                or nameof(MainViewModel.Subject12Name)
                or nameof(MainViewModel.Subject13Name)
                or nameof(MainViewModel.Subject14Name)
                or nameof(MainViewModel.Subject15Name)
                or nameof(MainViewModel.Subject20Name)
                or nameof(MainViewModel.Subject16Name)
                or nameof(MainViewModel.Subject17Name)
                or nameof(MainViewModel.Subject18Name)
                or nameof(MainViewModel.Subject19Name))
            {
                RefreshAllCards();
            }
        }

        /// <summary>
        /// The same instance is ignored, so the handler is never attached twice to one collection.
        /// </summary>
        private void SubscribeToStudentsCollection(ObservableCollection<Student> students)
        {
            if (ReferenceEquals(_subscribedStudents, students))
                return;

            if (_subscribedStudents != null)
            {
                _subscribedStudents.CollectionChanged -= OnStudentsCollectionChanged;
            }

            _subscribedStudents = students;
            _subscribedStudents.CollectionChanged += OnStudentsCollectionChanged;
        }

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
        /// The fourth label is offered only when ShowQuarter4Tab is true. If the current selection
        /// has dropped out of the list, the first label is selected instead, which runs
        /// OnSelectedPeriodOptionChanged and rebuilds the cards.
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

        partial void OnSelectedPeriodOptionChanged(string value)
        {
            RefreshAllCards();
            OnPropertyChanged(nameof(SelectedPeriodReportLabel));
            OnPropertyChanged(nameof(SuggestedPdfFileName));
        }

        /// <summary>
        /// If the start now lies past the last student, it moves back to the last full page; for
        /// example, with 5 students and the 2-card layout, the start becomes 3. Otherwise the start
        /// is kept as it is, and the cards are reassigned for the new card count.
        /// </summary>
        partial void OnSelectedLayoutOptionChanged(PrintHubLayoutOption? value)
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

        partial void OnIncludeFailedGradesChanged(bool value)
        {
            RefreshAllCards();
        }

        /// <summary>
        /// Students with a blank or whitespace name are left out. If the list shrank below the
        /// start, the start moves to the last full page; for example, 10 students shrinking to 6
        /// with a start of 8 and 4 per page gives a start of 2.
        /// </summary>
        private void RefreshAvailableStudents()
        {
            AvailableStudents.Clear();

            foreach (var student in _mainViewModel.Students.Where(student => !string.IsNullOrWhiteSpace(student.Name)))
                AvailableStudents.Add(student);

            if (AvailableStudents.Count == 0)
            {
                _currentStartIndex = 0;
                AssignStudentsForCurrentPage();
                OnPagingStateChanged();
                return;
            }

            if (_currentStartIndex > AvailableStudents.Count - 1)
                _currentStartIndex = Math.Max(0, AvailableStudents.Count - ActiveCardsPerPage);

            AssignStudentsForCurrentPage();
            OnPagingStateChanged();
        }

        /// <summary>
        /// Card i gets the student at start + i only while i is within ActiveCardsPerPage and the
        /// index exists. For example, with the 2-card layout, a start of 4 and 5 students, card 0
        /// gets student 4 and cards 1 to 3 get null.
        /// </summary>
        private void AssignStudentsForCurrentPage()
        {
            for (var index = 0; index < Cards.Count; index++)
            {
                var studentIndex = _currentStartIndex + index;
                Cards[index].SelectedStudent = index < ActiveCardsPerPage && studentIndex < AvailableStudents.Count
                    ? AvailableStudents[studentIndex]
                    : null;
            }
        }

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
        /// Clearing first means a card with no student, or no grade list for the period, is left
        /// blank instead of keeping old rows.
        /// </summary>
        private void RefreshCard(PrintHubCardViewModel card)
        {
            card.GradeRows.Clear();
            card.FinalGradeText = string.Empty;
            card.FinalGradeRemarksText = string.Empty;

            if (card.SelectedStudent == null)
                return;

            var quarterGrades = GetSelectedQuarterGrades(card.SelectedStudent);
            if (quarterGrades == null)
                return;

            var subjects = GetConfiguredSubjects();
            var qualifiedFinalGrades = new List<double>();

            foreach (var subject in subjects)
            {
                // The integrated definition, if any, whose main subject is this row's subject.
                var integratedSubject = _mainViewModel.IntegratedSubjects.FirstOrDefault(
                    definition => definition.MainSubjectIndex == subject.Index);
                var value = GetCardSubjectGrade(quarterGrades, subject.Index, integratedSubject);
                // 75 is the passing mark; when IncludeFailedGrades is true, a failing grade is
                // shown and marked "Failed".
                var displayValue = IncludeFailedGrades || (value.HasValue && value.Value >= 75)
                    ? value
                    : null;
                // Integrated values are already rounded, so they show as whole numbers; other
                // values keep up to two decimals, for example 88.456 shows as "88.46" and 90 shows
                // as "90".
                var gradeText = displayValue?.ToString(integratedSubject == null ? "0.##" : "0") ?? string.Empty;
                // Rows whose index lies in a definition's sub-subject range are still listed but
                // do not count toward the final grade; for example, StartIndex 10 with three names
                // covers indexes 10, 11 and 12.
                var isIntegratedSubSubject = _mainViewModel.IntegratedSubjects.Any(definition =>
                    subject.Index >= definition.StartIndex &&
                    subject.Index < definition.StartIndex + definition.SubSubjectNames.Count);

                // Uses the raw value, not displayValue, so a failing grade hidden from the card
                // still lowers the final average. An integrated main subject counts only when it
                // is flagged for the final grade.
                if (value.HasValue && !isIntegratedSubSubject && (integratedSubject == null || integratedSubject.IsIncludedInFinalGrade))
                    qualifiedFinalGrades.Add(value.Value);

                card.GradeRows.Add(new PrintCardGradeRow
                {
                    SubjectName = subject.Name,
                    GradeText = gradeText,
                    RemarksText = displayValue == null ? string.Empty : displayValue.Value >= 75 ? "Passed" : "Failed"
                });
            }

            if (qualifiedFinalGrades.Count == 0)
                return;

            // Rounds half away from zero, so an average of 82.5 becomes 83 and 82.4 becomes 82.
            var finalGrade = Math.Round(qualifiedFinalGrades.Average(), 0, MidpointRounding.AwayFromZero);
            card.FinalGradeText = finalGrade.ToString("0");
            card.FinalGradeRemarksText = finalGrade >= 75 ? "Passed" : "Failed";
        }

        /// <summary>
        /// An index past the end of the list gives null, and a plain subject's grade is returned
        /// unrounded. An integrated subject uses its own grade rounded when present; otherwise it
        /// uses the rounded average of its sub-subjects, but only when every one of them has a
        /// grade. For example, 84 and 85 give 84.5, which rounds to 85, while one missing
        /// sub-subject or a definition with no sub-subjects gives null.
        /// </summary>
        private static double? GetCardSubjectGrade(ObservableCollection<double?> grades, int subjectIndex, IntegratedSubjectDefinition? integratedSubject)
        {
            var subjectGrade = subjectIndex < grades.Count ? grades[subjectIndex] : null;

            if (integratedSubject == null)
                return subjectGrade;

            if (subjectGrade.HasValue)
                return Math.Round(subjectGrade.Value, 0, MidpointRounding.AwayFromZero);

            var subSubjectGrades = Enumerable
                .Range(integratedSubject.StartIndex, integratedSubject.SubSubjectNames.Count)
                .Select(index => index < grades.Count ? grades[index] : null)
                .ToArray();

            if (subSubjectGrades.Length == 0 || !subSubjectGrades.All(grade => grade.HasValue))
                return null;

            return Math.Round(subSubjectGrades.Average(grade => grade!.Value), 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Matches the selected label against the main view model's labels. A fourth-period label
        /// counts only when that tab is shown, and any unmatched label falls back to Q1.
        /// </summary>
        private ObservableCollection<double?>? GetSelectedQuarterGrades(Student student)
        {
            if (SelectedPeriodOption == _mainViewModel.Quarter1TabLabel)
                return student.Q1;
            if (SelectedPeriodOption == _mainViewModel.Quarter2TabLabel)
                return student.Q2;
            if (SelectedPeriodOption == _mainViewModel.Quarter3TabLabel)
                return student.Q3;
            if (_mainViewModel.ShowQuarter4Tab && SelectedPeriodOption == _mainViewModel.Quarter4TabLabel)
                return student.Q4;

            return student.Q1;
        }

        /// <summary>
        /// Each index is the subject's position from 0 to 19, taken before blank names are filtered
        /// out, so it still points at the right slot in the grade lists; for example, if Subject2
        /// is blank, the result holds indexes 0, 2, 3 and so on.
        /// </summary>
        private IReadOnlyList<(int Index, string Name)> GetConfiguredSubjects()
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
            .Select((name, index) => (Index: index, Name: name?.Trim() ?? string.Empty))
            .Where(subject => !string.IsNullOrEmpty(subject.Name))
            .ToList();
        }

        /// <summary>
        /// Null, empty or whitespace-only values become "____"; anything else is trimmed.
        /// </summary>
        private static string DisplayOrPlaceholder(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? "____" : value.Trim();
        }

        /// <summary>
        /// Matches "Trimester" anywhere in the option text, ignoring case.
        /// </summary>
        private bool IsTrimesterSystem => _mainViewModel.SelectedQuarterCountOption
            .Contains("Trimester", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the digits found in the option. Under a trimester system this gives "Term 3", or
        /// just "Term" when there are no digits. Otherwise digits 1 to 4 give an ordinal such as
        /// "Third Quarter" when the period name is "Quarter", and any other digits fall back to the
        /// bare period name.
        /// </summary>
        private string BuildSelectedPeriodReportLabel()
        {
            var periodNumber = ExtractPeriodNumber(SelectedPeriodOption);

            if (IsTrimesterSystem)
            {
                return string.IsNullOrWhiteSpace(periodNumber) ? "Term" : $"Term {periodNumber}";
            }

            return periodNumber switch
            {
                "1" => $"First {_mainViewModel.AcademicPeriodName}",
                "2" => $"Second {_mainViewModel.AcademicPeriodName}",
                "3" => $"Third {_mainViewModel.AcademicPeriodName}",
                "4" => $"Fourth {_mainViewModel.AcademicPeriodName}",
                _ => _mainViewModel.AcademicPeriodName
            };
        }

        /// <summary>
        /// A trailing period on the middle initial is removed and then added back once, so "First",
        /// "M." and "Last" give "First M. Last". A blank initial gives "First Last", and an
        /// all-blank profile gives an empty string, which AdviserName shows as the placeholder.
        /// </summary>
        private string BuildAdviserName()
        {
            if (_profileViewModel == null)
                return string.Empty;

            var firstName = (_profileViewModel.FirstName ?? string.Empty).Trim();
            var middleInitial = (_profileViewModel.MiddleInitial ?? string.Empty).Trim().TrimEnd('.');
            var lastName = (_profileViewModel.LastName ?? string.Empty).Trim();
            var middlePart = string.IsNullOrWhiteSpace(middleInitial) ? string.Empty : $" {middleInitial}.";

            return $"{firstName}{middlePart} {lastName}".Trim();
        }

        /// <summary>
        /// Every digit in the string is kept in order wherever it appears, so "Q1 (10)" yields
        /// "110", and a null or empty value yields an empty string.
        /// </summary>
        private static string ExtractPeriodNumber(string? value)
        {
            var builder = new StringBuilder();

            foreach (var character in value ?? string.Empty)
            {
                if (char.IsDigit(character))
                    builder.Append(character);
            }

            return builder.ToString();
        }

        /// <summary>
        /// With no digits in the option, this gives for example "Quarter No."; otherwise it gives
        /// "Quarter 2".
        /// </summary>
        private string BuildQuarterOrTermNoFilePart()
        {
            var periodNumber = ExtractPeriodNumber(SelectedPeriodOption);
            var periodLabel = _mainViewModel.AcademicPeriodName;

            return SanitizeFilePart(string.IsNullOrWhiteSpace(periodNumber)
                ? $"{periodLabel} No."
                : $"{periodLabel} {periodNumber}");
        }

        /// <summary>
        /// A blank grade becomes "Grade ____" and a blank section becomes "____", joined with a
        /// hyphen.
        /// </summary>
        private string BuildGradeSectionFilePart()
        {
            var gradePart = string.IsNullOrWhiteSpace(_mainViewModel.GradeLevel)
                ? "Grade ____"
                : $"Grade {_mainViewModel.GradeLevel.Trim()}";

            var sectionPart = string.IsNullOrWhiteSpace(_mainViewModel.SectionName)
                ? "____"
                : _mainViewModel.SectionName.Trim();

            return SanitizeFilePart($"{gradePart}-{sectionPart}");
        }

        /// <summary>
        /// Each character that Path.GetInvalidFileNameChars reports for the running platform is
        /// replaced with '-', so "A/B" becomes "A-B"; spaces are kept.
        /// </summary>
        private static string SanitizeFilePart(string value)
        {
            var sanitized = value;
            foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
            {
                sanitized = sanitized.Replace(invalidCharacter, '-');
            }

            return sanitized;
        }
    }
}
