/*
 * Tracks which books each learner in a class was issued and returned, with one column per book and
 * one row per learner, and persists it in a store keyed by school, school year, grade and section.
 * Refresh rebuilds Books and Learners from the form saved for the current context. When that
 * context has not changed, it reuses the live rows, and it rewires the change handlers. Roster,
 * main and profile changes collapse into one background refresh on the dispatcher. Edits to book
 * names, remarks, reference numbers or transaction errors call Save, which copies the current form
 * into the store and writes it, while the applyingStore flag holds those saves off during the view
 * model's own rebuilds and batch edits.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using Microsoft.Win32;
using System.Text.Json;

namespace CyreDor.Application.ViewModels;

public sealed partial class BooksIssuedReturnedViewModel : ObservableObject
{
    private readonly MainViewModel main;
    private readonly ProfileViewModel profile;
    /// <summary>
    /// Maps each roster Student to the learner row built for it in the last Refresh, so a refresh
    /// in the same context can carry those rows' values over.
    /// </summary>
    private readonly Dictionary<Student, BooksIssuedReturnedLearner> rosterRows = [];
    private BooksIssuedReturnedStore store;
    /// <summary>
    /// The Students collection whose CollectionChanged is currently hooked, kept so
    /// SubscribeToRoster can unhook it when main exposes a different collection.
    /// </summary>
    private ObservableCollection<Student>? subscribedStudents;
    /// <summary>
    /// True while this class mutates books, rows or transactions itself; Save and CaptureForm
    /// return early and OnTransactionChanged ignores events, so a whole batch ends in a single save
    /// instead of one per property.
    /// </summary>
    private bool applyingStore;
    /// <summary>
    /// Set while a dispatcher refresh is pending, so a burst of change events produces only one
    /// Refresh.
    /// </summary>
    private bool refreshQueued;
    /// <summary>
    /// Book shown in the book dialog; null means SaveBook appends a new book, and it also picks the
    /// dialog title and button text.
    /// </summary>
    private BooksIssuedReturnedBook? editingBook;
    /// <summary>
    /// JSON array of the normalized school ID, school year, grade and section, used as the key into
    /// store.Forms; empty before the first Refresh and after Reset, which disables both row reuse
    /// and CaptureForm.
    /// </summary>
    private string contextKey = string.Empty;

    public ObservableCollection<BooksIssuedReturnedBook> Books { get; } = [];
    public ObservableCollection<BooksIssuedReturnedLearner> Learners { get; } = [];
    /// <summary>
    /// The empty entry means no return code; any non-empty code is counted by LossCount and blocks
    /// IssueAll for that entry.
    /// </summary>
    public IReadOnlyList<string> ReturnCodes { get; } = ["", "FM", "TDO", "NEG"];
    public ICollectionView FilteredLearners { get; }

    [ObservableProperty] private bool isAddBookOpen;
    [ObservableProperty] private bool isReferenceSettingsOpen;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(AutoCreateReferencesCommand))] private BooksIssuedReturnedBook? settingsBook;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ReferencePreview))] private string referencePrefix = string.Empty;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ReferencePreview))][NotifyCanExecuteChangedFor(nameof(AutoCreateReferencesCommand))] private string referenceStartText = "1";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ReferencePreview))][NotifyCanExecuteChangedFor(nameof(AutoCreateReferencesCommand))] private int referenceDigits = 2;
    /// <summary>
    /// The same 1 to 8 range that Refresh, LoadReferenceSettings, ReferencePreview and
    /// CanAutoCreateReferences accept.
    /// </summary>
    public IReadOnlyList<int> ReferenceDigitOptions { get; } = Enumerable.Range(1, 8).ToArray();
    [ObservableProperty] private string referenceGenerationStatus = string.Empty;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(SaveBookCommand))] private string newSubjectArea = string.Empty;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(SaveBookCommand))] private string newBookTitle = string.Empty;
    /// <summary>
    /// The book column that IssueAll and ReturnAll write to.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(IssueAllCommand))][NotifyCanExecuteChangedFor(nameof(ReturnAllCommand))] private BooksIssuedReturnedBook? selectedBook;
    [ObservableProperty] private DateTime? batchDate = DateTime.Today;
    [ObservableProperty] private string saveStatus = string.Empty;

    /// <summary>
    /// The store is loaded and the handlers attached before the first Refresh, so any later roster
    /// or profile change queues a rebuild.
    /// </summary>
    public BooksIssuedReturnedViewModel(MainViewModel main, ProfileViewModel profile)
    {
        this.main = main;
        this.profile = profile;
        store = BooksIssuedReturnedStoreService.LoadForCurrentUser();
        FilteredLearners = CollectionViewSource.GetDefaultView(Learners);
        main.PropertyChanged += OnMainChanged;
        main.FactoryResetCompleted += Reset;
        profile.PropertyChanged += OnProfileChanged;
        SubscribeToRoster();
        Refresh();
    }

    public string PageTitle => "Books Issued and Returned";

    public string PageSubtitle => $"Grade {main.GradeLevel} - {main.SectionName} | School Year {profile.SchoolYear}";
    public string SchoolDetails => $"{profile.SchoolName} | School ID: {profile.SchoolId}";

    public void Refresh()
    {
        // QueueRefresh also skips during bulk updates; OnMainChanged listens for
        // IsBulkUpdatingStudents, so a refresh is queued when it changes.
        if (main.IsBulkUpdatingStudents)
        {
            return;
        }

        // Each part is trimmed and upper-cased, so " abc1 " and "ABC1" select the same saved form;
        // serializing as an array keeps the four parts distinct even if one contains a separator
        // character.
        var nextContext = JsonSerializer.Serialize(new[] { profile.SchoolId.Trim().ToUpperInvariant(), profile.SchoolYear.Trim().ToUpperInvariant(), main.GradeLevel.Trim().ToUpperInvariant(), main.SectionName.Trim().ToUpperInvariant() });
        // Rows are reused only when a context was already loaded and it is the same one; the
        // dictionary is copied because rosterRows is cleared below.
        var reuseRows = contextKey.Length > 0 && nextContext == contextKey;
        var existingRows = reuseRows ? new Dictionary<Student, BooksIssuedReturnedLearner>(rosterRows) : [];
        if (reuseRows)
        {
            // Writes the live rows into the store first, so the saved form read next includes the
            // latest edits.
            CaptureForm();
        }

        contextKey = nextContext;
        store.Forms.TryGetValue(contextKey, out var saved);
        // A context with no saved form starts with no books and blank learner rows.
        saved ??= new BooksIssuedReturnedFormStore { UsesAddedBooks = true };
        BooksIssuedReturnedStoreService.UpgradeBookLayout(saved);
        applyingStore = true;
        try
        {
            // Book objects are replaced below, so the zero-based index is kept instead: editing
            // book Number 3 gives 2, and editingBook is later re-pointed at the new third book; -1
            // when nothing is being edited.
            var selectedBookNumber = editingBook?.Number - 1 ?? -1;
            // Kept only when rows are reused; -1 makes ElementAtOrDefault return null, so the
            // first book gets selected.
            var selectedBookIndex = reuseRows ? SelectedBook?.Number - 1 ?? -1 : -1;
            // Handlers come off the discarded objects so they can no longer trigger saves.
            foreach (var book in Books)
            {
                book.PropertyChanged -= OnBookChanged;
            }

            foreach (var oldRow in Learners)
            {
                oldRow.PropertyChanged -= OnLearnerChanged;
                foreach (var oldTransaction in oldRow.Transactions)
                {
                    oldTransaction.PropertyChanged -= OnTransactionChanged;
                }
            }

            Books.Clear();
            Learners.Clear();
            rosterRows.Clear();
            for (var column = 0; column < saved.Books.Count; column++)
            {
                var source = saved.Books[column];
                // Number is the 1-based column position; a start below 1 becomes 1 and a digit
                // count outside 1 to 8 falls back to 2.
                var book = new BooksIssuedReturnedBook(column + 1)
                {
                    ReferencePrefix = source.ReferencePrefix ?? string.Empty,
                    ReferenceStart = Math.Max(1, source.ReferenceStart),
                    ReferenceDigits = source.ReferenceDigits is >= 1 and <= 8 ? source.ReferenceDigits : 2,
                    SubjectArea = source.SubjectArea,
                    Title = source.Title
                };
                book.PropertyChanged += OnBookChanged;
                Books.Add(book);
            }

            editingBook = reuseRows ? Books.ElementAtOrDefault(selectedBookNumber) : null;

            // Blank names are dropped, learners with IsFemale false sort before those with true,
            // then by name ignoring case; Number follows this order, so numbers shift when
            // learners are added or removed.
            var number = 1;
            var roster = main.Students
                .Where(student => !string.IsNullOrWhiteSpace(student.Name))
                .OrderBy(student => student.IsFemale)
                .ThenBy(student => student.Name, StringComparer.CurrentCultureIgnoreCase);
            foreach (var student in roster)
            {
                BooksIssuedReturnedLearnerStore? savedLearner;
                if (!existingRows.TryGetValue(student, out var existing))
                {
                    // Matches first on a positive StudentId plus the same trimmed name ignoring
                    // case, then on sex plus name; with no match the row starts blank.
                    savedLearner = saved.Learners.FirstOrDefault(row => row.StudentId == student.Id && student.Id > 0 && string.Equals(row.StudentName.Trim(), student.Name.Trim(), StringComparison.OrdinalIgnoreCase)) ?? saved.Learners.FirstOrDefault(row => row.IsFemale == student.IsFemale && string.Equals(row.StudentName.Trim(), student.Name.Trim(), StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    // A reused row keeps its own live values, converted through ToStore.
                    savedLearner = existing.ToStore();
                }

                var learner = new BooksIssuedReturnedLearner
                {
                    Number = number++,
                    StudentId = student.Id,
                    Name = student.Name.Trim(),
                    IsFemale = student.IsFemale,
                    Remark = savedLearner?.Remark ?? string.Empty
                };
                // Saved transactions are matched to books by position: missing entries become
                // blank ones, and entries beyond Books.Count are dropped, keeping each row's
                // Transactions the same length as Books.
                for (var column = 0; column < Books.Count; column++)
                {
                    var transaction = savedLearner is null ? null : savedLearner.Transactions.ElementAtOrDefault(column);
                    var entry = new BooksIssuedReturnedTransaction
                    {
                        BookReferenceNumber = transaction?.BookReferenceNumber ?? string.Empty,
                        IssuedOn = transaction?.IssuedOn,
                        ReturnedOn = transaction?.ReturnedOn,
                        ReturnCode = transaction?.ReturnCode ?? string.Empty
                    };
                    entry.PropertyChanged += OnTransactionChanged;
                    learner.Transactions.Add(entry);
                }
                learner.PropertyChanged += OnLearnerChanged;
                Learners.Add(learner);
                rosterRows[student] = learner;
            }

            // Restores the previous column when rows were reused, otherwise selects the first book
            // or null when there are none.
            SelectedBook = Books.ElementAtOrDefault(selectedBookIndex) ?? Books.FirstOrDefault();
        }
        finally
        {
            // Reset in finally so a failed rebuild does not leave saving switched off.
            applyingStore = false;
        }

        OnPropertyChanged(nameof(PageSubtitle));
        OnPropertyChanged(nameof(SchoolDetails));
        // The add or edit dialog survives a same-context refresh such as a roster change, but
        // closes when the context changes.
        if (!reuseRows)
        {
            IsAddBookOpen = false;
        }

        IsReferenceSettingsOpen = false;
        SettingsBook = null;
        NotifyTotals();
        // Stores the rebuilt form under the current key and writes the file, including the blank
        // form for a new context.
        Save();
    }

    [RelayCommand]
    private void OpenAddBook()
    {
        IsReferenceSettingsOpen = false;
        // A null editingBook makes SaveBook append a new column.
        editingBook = null;
        NewSubjectArea = string.Empty;
        NewBookTitle = string.Empty;
        OpenBookDialog();
    }

    [RelayCommand]
    private void EditBook(BooksIssuedReturnedBook? book)
    {
        // Ignores books that are no longer in Books, such as objects from before the last Refresh.
        if (book is null || !Books.Contains(book))
        {
            return;
        }
        editingBook = book;
        NewSubjectArea = book.SubjectArea;
        NewBookTitle = book.Title;
        OpenBookDialog();
    }

    [RelayCommand]
    private void CancelAddBook() => IsAddBookOpen = false;

    [RelayCommand]
    private void OpenReferenceSettings()
    {
        IsAddBookOpen = false;
        SettingsBook = SelectedBook ?? Books.FirstOrDefault();
        LoadReferenceSettings();
        IsReferenceSettingsOpen = true;
    }

    [RelayCommand]
    private void CloseReferenceSettings() => IsReferenceSettingsOpen = false;

    [RelayCommand]
    private void CloseBookDialogs()
    {
        IsReferenceSettingsOpen = false;
        IsAddBookOpen = false;
    }

    /// <summary>
    /// OpenReferenceSettings still calls LoadReferenceSettings itself, because this runs only when
    /// SettingsBook actually changes value.
    /// </summary>
    partial void OnSettingsBookChanged(BooksIssuedReturnedBook? value) => LoadReferenceSettings();

    partial void OnBatchDateChanged(DateTime? value)
    {
        // BatchDate is part of CanApplyDate, so both batch commands must re-evaluate.
        IssueAllCommand.NotifyCanExecuteChanged();
        ReturnAllCommand.NotifyCanExecuteChanged();
    }

    private void LoadReferenceSettings()
    {
        ReferencePrefix = SettingsBook?.ReferencePrefix ?? string.Empty;
        // Written in invariant culture so the text parses back the same way.
        ReferenceStartText = (SettingsBook?.ReferenceStart ?? 1).ToString(CultureInfo.InvariantCulture);
        ReferenceDigits = SettingsBook?.ReferenceDigits is >= 1 and <= 8 ? SettingsBook.ReferenceDigits : 2;
        ReferenceGenerationStatus = string.Empty;
    }

    /// <summary>
    /// Example: prefix " BK-", start 7, digits 3 gives "BK-007"; the D format only pads, so start
    /// 1234 with 2 digits gives "BK-1234".
    /// </summary>
    public string ReferencePreview => int.TryParse(ReferenceStartText, out var start) && start > 0 && ReferenceDigits is >= 1 and <= 8 ? ReferencePrefix.Trim() + start.ToString($"D{ReferenceDigits}", CultureInfo.InvariantCulture) : "Invalid starting number";

    /// <summary>
    /// Same checks as ReferencePreview, plus the book must still be in Books and there must be rows
    /// to fill.
    /// </summary>
    private bool CanAutoCreateReferences() => SettingsBook is not null && Books.Contains(SettingsBook) && HasLearners && int.TryParse(ReferenceStartText, out var start) && start > 0 && ReferenceDigits is >= 1 and <= 8;

    [RelayCommand(CanExecute = nameof(CanAutoCreateReferences))]
    private void AutoCreateReferences()
    {
        // Checked again because the command can run without its CanExecute having been consulted.
        if (!CanAutoCreateReferences())
        {
            return;
        }
        var book = SettingsBook!;
        // Column index into each learner's Transactions, which Refresh and SaveBook keep aligned
        // with Books.
        var bookIndex = Books.IndexOf(book);
        var created = 0;
        // Holds off the per-transaction saves that the references written by FillMissing would
        // otherwise cause; one Save follows.
        applyingStore = true;
        try
        {
            book.ReferencePrefix = ReferencePrefix.Trim();
            // CanAutoCreateReferences has already confirmed that this text parses to a positive
            // number.
            book.ReferenceStart = int.Parse(ReferenceStartText);
            book.ReferenceDigits = ReferenceDigits;
            // The number returned by FillMissing is what the status line reports.
            created = BookReferenceNumberGenerator.FillMissing(Learners.Select(row => row.Transactions[bookIndex]), book.ReferencePrefix, book.ReferenceStart, book.ReferenceDigits);
        }
        finally
        {
            applyingStore = false;
        }
        Save();
        ReferenceGenerationStatus = $"{created} references created";
    }

    private bool CanSaveBook() => !string.IsNullOrWhiteSpace(NewSubjectArea) && !string.IsNullOrWhiteSpace(NewBookTitle);

    [RelayCommand(CanExecute = nameof(CanSaveBook))]
    private void SaveBook()
    {
        applyingStore = true;
        try
        {
            // Editing changes only the names; the book keeps its Number, its reference settings
            // and its column of transactions.
            if (editingBook is not null)
            {
                editingBook.SubjectArea = NewSubjectArea.Trim();
                editingBook.Title = NewBookTitle.Trim();
            }
            else
            {
                // The new book takes the next column number, and every learner gets a blank
                // transaction at that same index.
                var book = new BooksIssuedReturnedBook(Books.Count + 1)
                {
                    SubjectArea = NewSubjectArea.Trim(),
                    Title = NewBookTitle.Trim()
                };
                book.PropertyChanged += OnBookChanged;
                foreach (var row in Learners)
                {
                    var transaction = new BooksIssuedReturnedTransaction();
                    transaction.PropertyChanged += OnTransactionChanged;
                    row.Transactions.Add(transaction);
                }

                Books.Add(book);
                // Selecting the new book makes it the target of IssueAll and ReturnAll.
                SelectedBook = book;
            }
        }
        finally
        {
            applyingStore = false;
        }
        IsAddBookOpen = false;
        NotifyTotals();
        Save();
    }

    private bool CanApplyDate() => HasLearners && SelectedBook is not null && Books.Contains(SelectedBook) && BatchDate.HasValue;

    [RelayCommand(CanExecute = nameof(CanApplyDate))]
    private void IssueAll()
    {
        ApplyBatch(transaction =>
        {
            // Only untouched entries get the date; an existing issue date, return date or return
            // code is left alone.
            if (!transaction.IssuedOn.HasValue && !transaction.ReturnedOn.HasValue && transaction.ReturnCode.Length == 0)
            {
                transaction.IssuedOn = BatchDate;
            }
        });
    }

    [RelayCommand(CanExecute = nameof(CanApplyDate))]
    private void ReturnAll()
    {
        ApplyBatch(transaction =>
        {
            // A comparison against a null IssuedOn is false, so entries with no issue date are
            // skipped, as are those issued after the batch date.
            if (transaction.IsOutstanding && BatchDate >= transaction.IssuedOn)
            {
                transaction.ReturnedOn = BatchDate;
            }
        });
    }

    /// <summary>
    /// Applies one rule to the selected book's column under applyingStore, then recomputes totals
    /// and saves once.
    /// </summary>
    private void ApplyBatch(Action<BooksIssuedReturnedTransaction> apply)
    {
        if (!CanApplyDate())
        {
            return;
        }
        applyingStore = true;
        try
        {
            foreach (var transaction in GetSelectedBookTransactions())
            {
                apply(transaction);
            }
        }
        finally
        {
            applyingStore = false;
        }
        NotifyTotals();
        Save();
    }

    private IEnumerable<BooksIssuedReturnedTransaction> GetSelectedBookTransactions()
    {
        var index = SelectedBook is null ? -1 : Books.IndexOf(SelectedBook);
        // ElementAtOrDefault plus OfType skips rows that lack this column instead of throwing.
        return index < 0 ? [] : Learners.Select(row => row.Transactions.ElementAtOrDefault(index)).OfType<BooksIssuedReturnedTransaction>();
    }

    /// <summary>
    /// Export needs at least one learner and one book, and no transaction may report an error.
    /// </summary>
    private bool CanExport() => HasLearners && HasBooks && !HasErrors;

    [RelayCommand(CanExecute = nameof(CanExport))]
    private void ExportExcel()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            FileName = $"SF3_Books_Grade_{main.GradeLevel}_{main.SectionName}.xlsx"
        };
        if (dialog.ShowDialog() is not true)
        {
            return;
        }
        try
        {
            // Saves first so the stored data matches what gets exported.
            Save();
            var context = new BooksIssuedReturnedExportContext(
                profile.SchoolId,
                profile.SchoolName,
                profile.SchoolYear,
                main.GradeLevel,
                main.SectionName,
                (profile.FirstName + " " + profile.LastName).Trim());
            BooksIssuedReturnedExcelExportService.Export(
                dialog.FileName,
                context,
                BuildCurrentForm());
            SaveStatus = "SF3 Excel workbook exported";
        }
        catch (Exception ex)
        {
            // Export errors are shown in a message box and leave SaveStatus unchanged.
            AppMessageBox.Show(
                "The workbook could not be exported.\n" + ex.Message,
                PageTitle,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Snapshot of book names and reference settings plus every learner row; the per-book counts
    /// are not part of it.
    /// </summary>
    private BooksIssuedReturnedFormStore BuildCurrentForm() => new()
    {
        UsesAddedBooks = true,
        Books = Books
            .Select(book => new BooksIssuedReturnedBookStore
            {
                SubjectArea = book.SubjectArea,
                Title = book.Title,
                ReferencePrefix = book.ReferencePrefix,
                ReferenceStart = book.ReferenceStart,
                ReferenceDigits = book.ReferenceDigits
            })
            .ToList(),
        Learners = Learners.Select(row => row.ToStore()).ToList()
    };

    private void CaptureForm()
    {
        // Skipped while the view model is rebuilding, or before a context has been loaded.
        if (applyingStore || contextKey.Length == 0)
        {
            return;
        }

        var form = BuildCurrentForm();
        if (store.Forms.TryGetValue(contextKey, out var previous))
        {
            // Saved learners with no live row (same name ignoring case and same sex) are kept, so
            // someone who leaves the roster gets their entries back if re-added.
            form.Learners.AddRange(previous.Learners.Where(saved => !form.Learners.Any(row => string.Equals(row.StudentName, saved.StudentName, StringComparison.OrdinalIgnoreCase) && row.IsFemale == saved.IsFemale)));
        }
        store.Forms[contextKey] = form;
    }

    /// <summary>
    /// A write failure only shows in SaveStatus; the in-memory store still holds the changes and
    /// the next Save writes them again.
    /// </summary>
    private void Save()
    {
        if (applyingStore)
        {
            return;
        }
        CaptureForm();
        try
        {
            BooksIssuedReturnedStoreService.SaveForCurrentUser(store);
            SaveStatus = "All changes saved";
        }
        catch (Exception ex)
        {
            SaveStatus = "Could not save: " + ex.Message;
        }
    }

    private void OnBookChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only name changes save here; IssuedCount and ReturnedCount, set by NotifyTotals, do not,
        // and AutoCreateReferences saves on its own.
        if (e.PropertyName is nameof(BooksIssuedReturnedBook.SubjectArea) or nameof(BooksIssuedReturnedBook.Title))
        {
            Save();
        }
    }

    private void OnLearnerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BooksIssuedReturnedLearner.Remark))
        {
            Save();
        }
    }

    private void OnTransactionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only to Error and BookReferenceNumber; totals are recomputed only when Error
        // changes.
        if (applyingStore || e.PropertyName is not nameof(BooksIssuedReturnedTransaction.Error) and not nameof(BooksIssuedReturnedTransaction.BookReferenceNumber))
        {
            return;
        }
        if (e.PropertyName == nameof(BooksIssuedReturnedTransaction.Error))
        {
            NotifyTotals();
        }
        Save();
    }

    private string BuildTotals(bool female)
    {
        var rows = Learners.Where(row => row.IsFemale == female).ToList();
        // Counts cover every book column, e.g. "Female: 12 learners | 20 issued | 5 returned".
        return $"{(female ? "Female" : "Male")}: {rows.Count} learners | {rows.Sum(row => row.Transactions.Count(entry => entry.IssuedOn.HasValue))} issued | {rows.Sum(row => row.Transactions.Count(entry => entry.ReturnedOn.HasValue))} returned";
    }

    /// <summary>
    /// Refreshes each book's issued and returned counts by column, then raises every computed
    /// property and re-checks all four command states.
    /// </summary>
    private void NotifyTotals()
    {
        for (var index = 0; index < Books.Count; index++)
        {
            Books[index].IssuedCount = Learners.Count(row => row.Transactions.ElementAtOrDefault(index)?.IssuedOn.HasValue == true);
            Books[index].ReturnedCount = Learners.Count(row => row.Transactions.ElementAtOrDefault(index)?.ReturnedOn.HasValue == true);
        }
        foreach (var property in new[] { nameof(HasLearners), nameof(IsEmpty), nameof(LearnerCount), nameof(BookCount), nameof(HasBooks), nameof(IssuedCount), nameof(ReturnedCount), nameof(OutstandingCount), nameof(LossCount), nameof(MaleTotals), nameof(FemaleTotals), nameof(ValidationMessage), nameof(HasErrors) })
        {
            OnPropertyChanged(property);
        }
        ExportExcelCommand.NotifyCanExecuteChanged();
        IssueAllCommand.NotifyCanExecuteChanged();
        ReturnAllCommand.NotifyCanExecuteChanged();
        AutoCreateReferencesCommand.NotifyCanExecuteChanged();
    }

    private void SubscribeToRoster()
    {
        // The reference check prevents a second subscription when main raises a change but keeps
        // the same collection.
        if (ReferenceEquals(subscribedStudents, main.Students))
        {
            return;
        }
        if (subscribedStudents is not null)
        {
            subscribedStudents.CollectionChanged -= OnRosterChanged;
        }
        subscribedStudents = main.Students;
        subscribedStudents.CollectionChanged += OnRosterChanged;
    }

    private void OnRosterChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => QueueRefresh();
    /// <summary>
    /// SubscribeToRoster runs first so that a replaced Students collection is hooked before the
    /// rebuild.
    /// </summary>
    private void OnMainChanged(object? sender, PropertyChangedEventArgs e) { if (e.PropertyName is nameof(MainViewModel.Students) or nameof(MainViewModel.StudentListVersion) or nameof(MainViewModel.GradeLevel) or nameof(MainViewModel.SectionName) or nameof(MainViewModel.IsBulkUpdatingStudents)) { SubscribeToRoster(); QueueRefresh(); } }
    private void OnProfileChanged(object? sender, PropertyChangedEventArgs e) { if (e.PropertyName is nameof(ProfileViewModel.SchoolYear) or nameof(ProfileViewModel.SchoolId) or nameof(ProfileViewModel.SchoolName)) { QueueRefresh(); } }

    private void OpenBookDialog()
    {
        OnPropertyChanged(nameof(BookDialogTitle));
        OnPropertyChanged(nameof(SaveBookButtonText));
        IsAddBookOpen = true;
    }

    private void QueueRefresh()
    {
        if (refreshQueued || main.IsBulkUpdatingStudents)
        {
            return;
        }
        refreshQueued = true;
        (System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher).BeginInvoke(() =>
        {
            refreshQueued = false;
            Refresh();
        }, DispatcherPriority.Background);
    }

    private void Reset()
    {
        store = new BooksIssuedReturnedStore();
        // Clearing the key keeps Refresh from copying the old form into the new, empty store.
        contextKey = string.Empty;
        try { BooksIssuedReturnedStoreService.DeleteForCurrentUser(); }
        catch (Exception ex) { SaveStatus = "Could not clear saved books: " + ex.Message; }
        Refresh();
    }

    public string BookDialogTitle => editingBook is null ? "Add Book" : "Edit Book";
    public string SaveBookButtonText => editingBook is null ? "Add Book" : "Save Changes";
    public bool HasLearners => Learners.Count > 0;
    public bool IsEmpty => !HasLearners;
    public int LearnerCount => Learners.Count;
    public int BookCount => Books.Count;
    public bool HasBooks => Books.Count > 0;
    /// <summary>
    /// These counts cover every learner and every book column.
    /// </summary>
    public int IssuedCount => Learners.Sum(row => row.Transactions.Count(entry => entry.IssuedOn.HasValue));
    public int ReturnedCount => Learners.Sum(row => row.Transactions.Count(entry => entry.ReturnedOn.HasValue));
    public int OutstandingCount => Learners.Sum(row => row.Transactions.Count(entry => entry.IsOutstanding));
    public int LossCount => Learners.Sum(row => row.Transactions.Count(entry => entry.ReturnCode.Length > 0));
    public string MaleTotals => BuildTotals(false);
    public string FemaleTotals => BuildTotals(true);
    /// <summary>
    /// Reports only the first error, as "book | learner: error", pairing each transaction index
    /// with the book in that column.
    /// </summary>
    public string ValidationMessage => Learners.SelectMany(row => row.Transactions.Select((transaction, index) => new { Row = row.Name, Book = Books[index].DisplayName, transaction.Error })).Where(item => item.Error.Length > 0).Select(item => $"{item.Book} | {item.Row}: {item.Error}").FirstOrDefault() ?? string.Empty;
    public bool HasErrors => ValidationMessage.Length > 0;
}
