/*
 * Turns Excel worksheets into student lists and quarter grade updates, and rebuilds the ranked
 * rows the view shows. Name imports first find a header row, then read the rows beneath it. A
 * blank name row marks the switch from male to female students, and the result is sorted.
 * UploadSubject opens a workbook and checks its template and subject. It then reads grade rows,
 * matches them to Students by normalized name and writes each grade into the current quarter's
 * collection at the subject index, after which RefreshActiveQuarterForAll rebuilds
 * DisplayedStudents. _uploadedSubjectIndexes and HasUploadedGradeData are shared state that the
 * public reset, clear and remap methods keep in step with changes to the subject list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using Microsoft.Win32;
using Task = System.Threading.Tasks.Task;

namespace CyreDor.Application.ViewModels
{
    public partial class QuarterViewModel : ObservableObject
    {
        /// <summary>
        /// Builds one Student per non-blank name in column 2, starting at row 2 so row 1 is treated
        /// as a header. The whole name goes into both Name and LastName, and first name and middle
        /// initial stay empty. With includeQuarterGrade set, one grade read from the row is
        /// appended to the current quarter's collection, so it sits at index 0 for a new student.
        /// If Quarter is not Q1 to Q4, nothing is appended.
        /// </summary>
        private List<Student> BuildStudentsFromSheet(IXLWorksheet sheet, bool includeQuarterGrade)
        {
            var students = new List<Student>();
            // An empty sheet gives lastRow 1, so the loop never runs and an empty list is
            // returned.
            int lastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;
            bool isFemale = false;

            for (int row = 2; row <= lastRow; row++)
            {
                var r = sheet.Row(row);
                var name = r.Cell(2).GetString().Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    // The flag is never reset, so the switch is one-way. For example, names in
                    // rows 2 to 5, a blank row 6 and names in rows 7 to 9 give 4 male and 3 female
                    // students; a second blank row changes nothing.
                    isFemale = true;
                    continue;
                }

                var student = new Student
                {
                    Name = name,
                    LastName = name,
                    FirstName = string.Empty,
                    MiddleInitial = string.Empty,
                    IsFemale = isFemale,
                    Q1 = new ObservableCollection<double?>(),
                    Q2 = new ObservableCollection<double?>(),
                    Q3 = new ObservableCollection<double?>(),
                    Q4 = new ObservableCollection<double?>()
                };

                if (includeQuarterGrade)
                {
                    GetQuarterGrades(student)?.Add(TryGetGradeForCurrentQuarter(r));
                }

                students.Add(student);
            }

            return students;
        }

        /// <summary>
        /// Looks for a header in columns 2 to 4. The scan runs from the first used row through
        /// firstRow plus ClassRankingTemplateAverageColumn inclusive, but never past the last used
        /// row. On each row the split-column test runs before the legacy "name" test. If no row
        /// matches, it returns false with LegacyNameColumn and header row 0.
        /// </summary>
        private static bool TryGetNameUploadFormat(IXLWorksheet sheet, out NameUploadFormat format, out int headerRowNumber)
        {
            format = NameUploadFormat.LegacyNameColumn;
            headerRowNumber = 0;

            int firstRow = sheet.FirstRowUsed()?.RowNumber() ?? 1;
            int lastRow = sheet.LastRowUsed()?.RowNumber() ?? firstRow;
            int endRow = Math.Min(lastRow, firstRow + ClassRankingTemplateAverageColumn);

            for (int row = firstRow; row <= endRow; row++)
            {
                var r = sheet.Row(row);
                string nameHeader = r.Cell(2).GetString();
                string firstNameHeader = r.Cell(3).GetString();
                string middleHeader = r.Cell(4).GetString();

                if (HeaderMatches(nameHeader, "lastname") &&
                    HeaderMatches(firstNameHeader, "firstname") &&
                    (HeaderMatches(middleHeader, "middleinitial")
                    || HeaderMatches(middleHeader, "middle")
                        || HeaderMatches(middleHeader, "mi")))
                {
                    // A last-name, first-name and middle header set (middleinitial, middle or mi)
                    // selects split columns, and the header row number tells the reader where the
                    // data begins.
                    format = NameUploadFormat.SplitNameColumns;
                    headerRowNumber = row;
                    return true;
                }

                if (HeaderMatches(nameHeader, "name"))
                {
                    format = NameUploadFormat.LegacyNameColumn;
                    headerRowNumber = row;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads student rows below the header row found by TryGetNameUploadFormat. Split format
        /// composes "Last, First M." from three columns, while legacy format takes column 2 as it
        /// stands. The same blank-row switch to female students applies as in
        /// BuildStudentsFromSheet. The final sort discards sheet order apart from keeping males
        /// before females.
        /// </summary>
        private List<Student> BuildStudentsFromNameUploadSheet(IXLWorksheet sheet, NameUploadFormat format, int headerRowNumber)
        {
            var students = new List<Student>();
            int lastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;
            bool isFemale = false;

            for (int rowNumber = headerRowNumber + 1; rowNumber <= lastRow; rowNumber++)
            {
                var row = sheet.Row(rowNumber);
                string lastNameRaw = row.Cell(2).GetString().Trim();
                string firstNameRaw = row.Cell(3).GetString().Trim();
                // Trailing dots are removed here, so the stored MiddleInitial has none;
                // ComposeStudentName adds a single dot back for the display name only.
                string middleRaw = row.Cell(4).GetString().Trim().TrimEnd('.');

                string name = format == NameUploadFormat.SplitNameColumns
                    ? ComposeStudentName(lastNameRaw, firstNameRaw, middleRaw)
                    : row.Cell(2).GetString().Trim();

                // In split format, a row with only a middle initial composes to an empty name, so
                // it also counts as the male/female separator.
                if (string.IsNullOrWhiteSpace(name))
                {
                    isFemale = true;
                    continue;
                }

                var student = new Student
                {
                    Name = name,
                    LastName = format == NameUploadFormat.SplitNameColumns ? lastNameRaw : name,
                    FirstName = format == NameUploadFormat.SplitNameColumns ? firstNameRaw : string.Empty,
                    MiddleInitial = format == NameUploadFormat.SplitNameColumns ? middleRaw.ToUpperInvariant() : string.Empty,
                    IsFemale = isFemale,
                    Q1 = new ObservableCollection<double?>(),
                    Q2 = new ObservableCollection<double?>(),
                    Q3 = new ObservableCollection<double?>(),
                    Q4 = new ObservableCollection<double?>()
                };

                students.Add(student);
            }

            return SortStudentsAlphabetically(students).ToList();
        }

        /// <summary>
        /// Sorts males before females, because false orders before true. Then it sorts by last
        /// name, first name, middle initial and full Name, all case-insensitive in the current
        /// culture. A blank LastName or FirstName falls back to parsing Name around its first
        /// comma. A legacy student named "Cruz, Ana" has LastName "Cruz, Ana" and an empty
        /// FirstName, so the keys are "Cruz, Ana" and "Ana".
        /// </summary>
        private static IEnumerable<Student> SortStudentsAlphabetically(IEnumerable<Student> students)
        {
            return students
                .OrderBy(student => student.IsFemale)
                .ThenBy(student => GetStudentAlphabeticalLastName(student), StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(student => GetStudentAlphabeticalFirstName(student), StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(student => student.MiddleInitial ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(student => student.Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase);
        }

        private static string GetStudentAlphabeticalLastName(Student student)
        {
            return string.IsNullOrWhiteSpace(student.LastName)
                ? GetLastNameFromDisplayName(student.Name)
                : student.LastName.Trim();
        }

        private static string GetStudentAlphabeticalFirstName(Student student)
        {
            return string.IsNullOrWhiteSpace(student.FirstName)
                ? GetFirstNameFromDisplayName(student.Name)
                : student.FirstName.Trim();
        }

        /// <summary>
        /// Returns the trimmed text before the first comma, or the whole trimmed name if there is
        /// no comma. A null name gives an empty string. For example, "Dela Cruz, Ana B." gives
        /// "Dela Cruz".
        /// </summary>
        private static string GetLastNameFromDisplayName(string? name)
        {
            string displayName = (name ?? string.Empty).Trim();
            int firstNameSeparator = displayName.IndexOf(',');

            if (firstNameSeparator < 0)
            {
                return displayName;
            }

            return displayName.Substring(0, firstNameSeparator).Trim();
        }

        /// <summary>
        /// Returns the trimmed text after the first comma. It is empty when there is no comma or
        /// the comma is the last character. For example, "Dela Cruz, Ana B." gives "Ana B." and
        /// "Reyes," gives "".
        /// </summary>
        private static string GetFirstNameFromDisplayName(string? name)
        {
            string displayName = (name ?? string.Empty).Trim();
            int firstNameSeparator = displayName.IndexOf(',');

            if (firstNameSeparator < 0 || firstNameSeparator + 1 >= displayName.Length)
            {
                return string.Empty;
            }

            return displayName.Substring(firstNameSeparator + 1).Trim();
        }

        /// <summary>
        /// Builds the display name. An empty result, which happens when both last and first name
        /// are blank, is what callers treat as a separator row. Case is kept as given, so ("Reyes",
        /// "Ana", "b") gives "Reyes, Ana b.". With no last name the result is "Ana B.". With no
        /// first name it is just "Reyes", and the middle initial is dropped.
        /// </summary>
        private static string ComposeStudentName(string? lastNameRaw, string? firstNameRaw, string? middleInitialRaw)
        {
            string lastName = (lastNameRaw ?? string.Empty).Trim();
            string firstName = (firstNameRaw ?? string.Empty).Trim();
            string middleInitial = (middleInitialRaw ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(lastName) && string.IsNullOrWhiteSpace(firstName))
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(middleInitial))
            {
                // Trimming before appending gives exactly one period, so both "B.." and "B" become
                // "B.".
                middleInitial = middleInitial.TrimEnd('.');
                middleInitial += ".";
            }

            if (string.IsNullOrWhiteSpace(lastName))
            {
                return string.IsNullOrWhiteSpace(middleInitial)
                    ? firstName
                    : $"{firstName} {middleInitial}";
            }

            if (string.IsNullOrWhiteSpace(firstName))
            {
                return lastName;
            }

            return string.IsNullOrWhiteSpace(middleInitial)
                ? $"{lastName}, {firstName}"
                : $"{lastName}, {firstName} {middleInitial}";
        }

        [RelayCommand]
        private void UploadSubject(object subjectIndexObj)
        {
            // Uploads are refused while the final quarter is shown.
            if (IsFinalQuarter)
            {
                ShowFinalQuarterComputedMessage();
                return;
            }

            // The command parameter may arrive as an int or a numeric string. Anything else, or a
            // string that fails to parse, falls back to subject 0.
            int subjectIndex = 0;
            if (subjectIndexObj is int indexInt)
                subjectIndex = indexInt;
            else if (subjectIndexObj is string s && int.TryParse(s, out var parsedIndex))
                subjectIndex = parsedIndex;

            var dialog = new OpenFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx"
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                // Only the first worksheet of the workbook is read.
                using var workbook = OpenWorkbookSnapshot(dialog.FileName);
                var sheet = workbook.Worksheets.First();
                // This template check runs before TryGetGradeUploadRows. Only sheets that pass
                // HasExpectedGradesheetTemplateFormat reach the grade-row reading below.
                if (!HasExpectedGradesheetTemplateFormat(sheet))
                {
                    ShowSubjectUploadTemplateRequiredMessage();
                    return;
                }

                if (!EnsureGradesheetSubjectMatchesSelectedSubject(sheet, subjectIndex))
                {
                    return;
                }

                // Subject-check failures show their own message inside
                // EnsureGradesheetSubjectMatchesSelectedSubject. This branch covers a sheet whose
                // grade rows cannot be located.
                if (!TryGetGradeUploadRows(sheet, out var uploadRows))
                {
                    ShowInvalidFormatMessage();
                    return;
                }

                var notFound = new Collection<string>();
                int matchedStudentCount = 0;

                foreach (var uploadRow in uploadRows)
                {
                    // Both sides go through NormalizeName. Rows with a blank normalized name are
                    // skipped without being counted as unmatched. Only the first student in
                    // Students with an equal normalized name receives the grade.
                    var nameFromExcel = NormalizeName(uploadRow.Name);
                    if (string.IsNullOrWhiteSpace(nameFromExcel)) continue;

                    var student = Students.FirstOrDefault(s => NormalizeName(s.Name) == nameFromExcel);

                    if (student == null)
                    {
                        notFound.Add(uploadRow.Name.Trim());
                        continue;
                    }

                    var gradeList = GetQuarterGrades(student);
                    if (gradeList == null) continue;

                    // Pads with nulls so the subject index can be assigned. For example, Count 2
                    // and subjectIndex 4 add three nulls at indexes 2, 3 and 4, and then index 4
                    // is set.
                    while (gradeList.Count <= subjectIndex)
                        gradeList.Add(null);

                    gradeList[subjectIndex] = uploadRow.Grade;
                    // The highlight key pairs quarter and subject, for example "Q2_3", so the same
                    // subject in another quarter stays unmarked.
                    string cellKey = $"{Quarter}_{subjectIndex}";
                    student.HighlightedCells[cellKey] = true;
                    matchedStudentCount++;
                }

                // With no matches, no grade was written, so the method returns before recording
                // the subject or raising change notifications.
                if (matchedStudentCount == 0)
                {
                    ShowNoMatchesMessage(notFound);
                    return;
                }

                // Partial matches still keep their written grades and set HasUploadedGradeData.
                // The subject index is recorded only when every named row matched a student.
                bool wasNewUploadForSubject = notFound.Count == 0;
                if (notFound.Count > 0)
                {
                    ShowPartialMatchMessage(matchedStudentCount, notFound);
                }
                else
                {
                    SystemSounds.Asterisk.Play();
                    AppMessageBox.Show($"{GetSubjectName(subjectIndex)} uploaded/updated successfully!", "Upload Successful", MessageBoxImage.Information);
                }

                if (wasNewUploadForSubject)
                {
                    _uploadedSubjectIndexes.Add(subjectIndex);
                }

                HasUploadedGradeData = true;
                // Refreshing before SharedDataChanged means subscribers see DisplayedStudents
                // already rebuilt from the new grades.
                RefreshActiveQuarterForAll();
                OnPropertyChanged(nameof(Students));
                SharedDataChanged?.Invoke();
            }
            catch (IOException)
            {
                ShowExcelFileInUseMessage();
            }
            catch (UnauthorizedAccessException)
            {
                ShowExcelFileInUseMessage();
            }
        }

        /// <summary>
        /// Clears everything, whereas ClearUploadedSubjectStateForIndexes removes only the given
        /// indexes and leaves HasUploadedGradeData as it is.
        /// </summary>
        public void ResetUploadedSubjectState()
        {
            _uploadedSubjectIndexes.Clear();
            HasUploadedGradeData = false;
        }

        public void ClearUploadedSubjectStateForIndexes(IEnumerable<int> subjectIndexes)
        {
            foreach (var subjectIndex in subjectIndexes.Distinct())
            {
                _uploadedSubjectIndexes.Remove(subjectIndex);
            }
        }

        /// <summary>
        /// Translates recorded indexes through the map and drops any index the map lacks. For
        /// example, recorded {0, 2, 3} with map {0→0, 3→2} becomes {0, 2}.
        /// </summary>
        public void RemapUploadedSubjectState(IReadOnlyDictionary<int, int> subjectIndexMap)
        {
            if (_uploadedSubjectIndexes.Count == 0)
            {
                return;
            }

            // ToList materializes the query before Clear. The query reads _uploadedSubjectIndexes
            // lazily, so clearing first would leave nothing to remap.
            var remappedIndexes = _uploadedSubjectIndexes
                .Where(subjectIndexMap.ContainsKey)
                .Select(subjectIndex => subjectIndexMap[subjectIndex])
                .ToList();

            _uploadedSubjectIndexes.Clear();
            foreach (var subjectIndex in remappedIndexes)
            {
                _uploadedSubjectIndexes.Add(subjectIndex);
            }
        }

        public void ClearSelectedRows()
        {
            // This also resets section header rows, since it walks every displayed row.
            foreach (var row in DisplayedStudents)
            {
                row.IsSelected = false;
            }
        }

        [RelayCommand]
        private void ExportPdf()
        {
            AppMessageBox.Show("PDF export is not implemented yet.", "Export PDF", MessageBoxImage.Information);
        }
        [RelayCommand]
        private void ExportExcel()
        {
            // Rebuilds DisplayedStudents first so the export reads current grades.
            RefreshActiveQuarterForAll();

            string templatePath = GetClassRankingTemplatePath();
            if (!File.Exists(templatePath))
            {
                AppMessageBox.Show(
                    "The Class Ranking final-rating template was not found. Please reinstall CyreDor or restore Templates\\ClassRanking_Final_Rating_Template.xlsx beside the app.",
                    "Template Missing",
                    MessageBoxImage.Warning);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                FileName = GetExportFileLabel() + "_ClassRanking.xlsx"
            };

            if (dialog.ShowDialog() != true)
                return;

            string savePath = EnsureExcelFileExtension(dialog.FileName);

            var gradesheetContext = GradesheetTemplateContextProvider?.Invoke(this);
            var allExportableSubjectColumns = GetClassRankingTemplateSubjectColumns();
            // Subjects beyond the template's maximum are dropped, and the success message later
            // says so.
            var exportedSubjectColumns = allExportableSubjectColumns
                .Take(ClassRankingTemplateMaximumSubjectCount)
                .ToList();

            // Skips section headers and blank names. Rows with a sort grade come first, highest
            // first, then rows without one, with ties broken by name. For example, grades 90, none
            // and 85 export as 90, 85, then the ungraded row.
            var sortedDisplayedStudents = DisplayedStudents
                .Where(row => !row.IsSectionHeader && !string.IsNullOrWhiteSpace(row.Name))
                .OrderBy(row => !GetClassRankingTemplateSortGrade(row, exportedSubjectColumns).HasValue)
                .ThenByDescending(row => GetClassRankingTemplateSortGrade(row, exportedSubjectColumns))
                .ThenBy(row => row.Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            try
            {
                WriteClassRankingTemplateWorkbook(
                    templatePath,
                    savePath,
                    gradesheetContext,
                    exportedSubjectColumns,
                    sortedDisplayedStudents);

                // This verification sits inside the try, so any exception it throws is reported
                // through the same handlers as a write failure.
                VerifyClassRankingTemplateOutput(savePath);

                AppMessageBox.Show(
                    allExportableSubjectColumns.Count > exportedSubjectColumns.Count
                        ? $"Class ranking exported using the final-rating template. The template supports {ClassRankingTemplateMaximumSubjectCount} subject columns, so only the first {ClassRankingTemplateMaximumSubjectCount} subjects were included."
                        : "Class ranking exported successfully using the final-rating template.",
                    "Export Successful",
                    MessageBoxImage.Information,
                    savePath);
            }
            catch (UnauthorizedAccessException)
            {
                ShowExcelFileInUseMessage();
            }
            catch (IOException)
            {
                ShowExcelFileInUseMessage();
            }
            catch (Exception ex)
            {
                AppMessageBox.Show(
                    $"Unable to export the Class Ranking workbook.\n\n{ex.Message}",
                    "Export Failed",
                    MessageBoxImage.Error);
            }
        }
        [RelayCommand]
        private void OpenSubjectUploadPopup()
        {
            // Applies the same final-quarter guard as UploadSubject, so the popup never opens
            // there.
            if (IsFinalQuarter)
            {
                ShowFinalQuarterComputedMessage();
                return;
            }

            IsSubjectUploadPopupOpen = true;
        }
        [RelayCommand]
        private void CloseSubjectUploadPopup()
        {
            IsSubjectUploadPopupOpen = false;
        }

        /// <summary>
        /// A blank criterion restores the grouped male/female view. Otherwise the result is a flat
        /// list with no section headers, ranked 1, 2, 3 and so on by sorted position. ToDictionary
        /// keys rows by Student reference and would throw if the same Student object appeared
        /// twice.
        /// </summary>
        public void ApplySort(string criterion, bool descending)
        {
            if (string.IsNullOrWhiteSpace(criterion))
            {
                RefreshActiveQuarterForAll();
                return;
            }

            DisplayedStudents.Clear();

            var students = GetStudentsForDisplay().ToList();
            var rowLookup = students.ToDictionary(student => student, CreateStudentRow);
            var sortedStudents = SortStudents(students, rowLookup, criterion, descending).ToList();
            int rankPosition = 1;

            foreach (var student in sortedStudents)
            {
                AddDisplayedStudent(student, rankPosition++);
            }

            OnPropertyChanged(nameof(DisplayedStudents));
        }

        /// <summary>
        /// Computes the same ordering as ApplySort without touching DisplayedStudents. Blank-named
        /// students are removed first, so preview ranks count only named students.
        /// </summary>
        public IReadOnlyList<SortPreviewRow> GetSortPreview(string criterion, bool descending)
        {
            if (string.IsNullOrWhiteSpace(criterion))
            {
                return [];
            }

            var students = GetStudentsForDisplay()
                .Where(student => !string.IsNullOrWhiteSpace(student.Name))
                .ToList();
            var rowLookup = students.ToDictionary(student => student, CreateStudentRow);

            return SortStudents(students, rowLookup, criterion, descending)
                .Select((student, index) => new SortPreviewRow
                {
                    Rank = (index + 1).ToString(),
                    Name = rowLookup[student].Name,
                    Value = GetPreviewValue(rowLookup[student], criterion)
                })
                .ToList();
        }

        public void RefreshActiveQuarterForAll()
        {
            // Rebuilds the default view. Males come first and then females, each group ordered by
            // title-cased Name. A group's header row is added only when that group has members.
            DisplayedStudents.Clear();

            // In the final quarter this is a lazy query, so each of the two Where calls below runs
            // it again.
            var allStudents = GetStudentsForDisplay();

            var maleStudents = allStudents
                .Where(s => !s.IsFemale)
                .OrderBy(GetStudentSortName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            var femaleStudents = allStudents
                .Where(s => s.IsFemale)
                .OrderBy(GetStudentSortName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // The rank continues across both groups, so three males are numbered 1 to 3 and the
            // first female gets 4. Headers get no number.
            int rank = 1;

            if (maleStudents.Count > 0)
            {
                DisplayedStudents.Add(new QuarterStudentRow
                {
                    Number = string.Empty,
                    Name = "Male Students",
                    IsSectionHeader = true
                });
            }

            foreach (var student in maleStudents)
            {
                AddDisplayedStudent(student, rank++);
            }

            if (femaleStudents.Count > 0)
            {
                DisplayedStudents.Add(new QuarterStudentRow
                {
                    Number = string.Empty,
                    Name = "Female Students",
                    IsSectionHeader = true
                });
            }

            foreach (var student in femaleStudents)
            {
                AddDisplayedStudent(student, rank++);
            }

            OnPropertyChanged(nameof(Students));
            OnPropertyChanged(nameof(DisplayedStudents));
        }

        /// <summary>
        /// Outside the final quarter, Students is returned as it stands. In the final quarter,
        /// blank names are dropped and students with equal normalized names collapse to the last
        /// one in Students order. The result is then ordered males first and by title-cased name.
        /// </summary>
        private IEnumerable<Student> GetStudentsForDisplay()
        {
            if (!IsFinalQuarter)
            {
                return Students;
            }

            return Students
                .Where(student => !string.IsNullOrWhiteSpace(student.Name))
                .GroupBy(student => NormalizeName(student.Name))
                .Select(group => group.Last())
                .OrderBy(student => student.IsFemale)
                .ThenBy(GetStudentSortName, StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// The key is the whole title-cased Name, unlike SortStudentsAlphabetically, which uses
        /// separate last and first name keys.
        /// </summary>
        private static string GetStudentSortName(Student student)
        {
            return ToStudentNameTitleCase(student.Name);
        }

        /// <summary>
        /// Any Quarter value other than Q1 to Q4 returns null, and callers skip the student.
        /// </summary>
        private ObservableCollection<double?>? GetQuarterGrades(Student student)
        {
            return Quarter switch
            {
                "Q1" => student.Q1,
                "Q2" => student.Q2,
                "Q3" => student.Q3,
                "Q4" => student.Q4,
                _ => null
            };
        }

        /// <summary>
        /// The flat quarter-sheet layout is tried first. The gradesheet template layout also needs
        /// a grade column for the current quarter. If neither matches, the out list is empty and
        /// the result is false.
        /// </summary>
        private bool TryGetGradeUploadRows(IXLWorksheet sheet, out IReadOnlyList<GradeUploadRow> uploadRows)
        {
            if (HasExpectedQuarterSheetFormat(sheet))
            {
                uploadRows = ReadFlatQuarterGradeUploadRows(sheet);
                return true;
            }

            if (HasExpectedGradesheetTemplateFormat(sheet)
                && TryGetGradesheetGradeColumnForCurrentQuarter(sheet, out var gradeColumn))
            {
                uploadRows = ReadGradesheetTemplateGradeUploadRows(sheet, gradeColumn);
                return true;
            }

            uploadRows = [];
            return false;
        }

        /// <summary>
        /// Non-template sheets pass unchecked. A template sheet needs a non-blank selected subject
        /// name and a readable sheet subject name, and the two must match under SubjectNamesMatch.
        /// Each failure shows its own message and returns false, so the caller just stops.
        /// </summary>
        private bool EnsureGradesheetSubjectMatchesSelectedSubject(IXLWorksheet sheet, int subjectIndex)
        {
            if (!HasExpectedGradesheetTemplateFormat(sheet))
            {
                return true;
            }

            string selectedSubjectName = GetSubjectName(subjectIndex).Trim();
            if (string.IsNullOrWhiteSpace(selectedSubjectName))
            {
                AppMessageBox.Show(
                    "Please choose a subject with a saved subject name before uploading a CyreDor gradesheet.",
                    "Subject Required",
                    MessageBoxImage.Warning);
                return false;
            }

            if (!TryGetGradesheetTemplateSubjectName(sheet, out var gradesheetSubjectName))
            {
                AppMessageBox.Show(
                    "This CyreDor gradesheet does not include a subject name. Please download a new gradesheet from Class Ranking, then upload it to the matching subject.",
                    "Subject Not Found",
                    MessageBoxImage.Warning);
                return false;
            }

            if (SubjectNamesMatch(gradesheetSubjectName, selectedSubjectName))
            {
                return true;
            }

            ShowSubjectMismatchMessage(gradesheetSubjectName, selectedSubjectName);
            return false;
        }

        /// <summary>
        /// The first used row is skipped as a header and the name comes from column 2, trimmed.
        /// Rows with a blank name are dropped after their grade is read, and no male/female switch
        /// applies here.
        /// </summary>
        private IReadOnlyList<GradeUploadRow> ReadFlatQuarterGradeUploadRows(IXLWorksheet sheet)
        {
            return sheet.RowsUsed()
                .Skip(1)
                .Select(row => new GradeUploadRow(
                    row.Cell(2).GetString().Trim(),
                    TryGetGradeForCurrentQuarter(row)))
                .Where(row => !string.IsNullOrWhiteSpace(row.Name))
                .ToList();
        }
    }
}
