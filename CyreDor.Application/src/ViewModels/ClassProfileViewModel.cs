using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

/// <summary>
/// The Class Profile screen: the advisory learners in one table whose LRN and age columns can be
/// typed or pasted from a spreadsheet. Edits are written back to the learners when a cell edit
/// ends or the table loses focus, and the advisory roster then saves them.
/// </summary>
public partial class ClassProfileViewModel : ObservableObject
{
    private const int LrnLength = 12;
    private const int AgeLength = 3;

    private readonly MainViewModel _mainViewModel;
    private readonly HashSet<ClassProfileStudentRow> _editedRows = [];
    private bool _isCommitting;

    public ClassProfileViewModel(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
        Refresh();
        // The commit below raises the roster event itself; the rows already hold those values.
        _mainViewModel.AdvisoryStudentRosterChanged += (_, _) =>
        {
            if (!_isCommitting)
            {
                Refresh();
            }
        };
    }

    public ObservableCollection<ClassProfileStudentRow> Rows { get; } = [];

    /// <summary>
    /// Digits only, at most the 12 of a learner reference number.
    /// </summary>
    public static string NormalizeLrn(string? value) => KeepDigits(value, LrnLength);

    public static string NormalizeAge(string? value) => KeepDigits(value, AgeLength);

    /// <summary>
    /// Rebuilds the rows from the advisory roster, in roster order. Edits not yet committed are
    /// written back first so they are not lost.
    /// </summary>
    public void Refresh()
    {
        if (_editedRows.Count > 0)
        {
            CommitTableEdits(false);
        }

        Rows.Clear();
        var number = 1;
        foreach (var student in _mainViewModel.Students.Where(student => !string.IsNullOrWhiteSpace(BuildDisplayName(student))))
        {
            Rows.Add(new ClassProfileStudentRow(
                number.ToString(),
                BuildDisplayName(student),
                student.Lrn,
                student.Age,
                student,
                MarkEdited));
            number++;
        }
    }

    /// <summary>
    /// Pastes tab-separated spreadsheet text from the given row and editable column (0 = LRN,
    /// 1 = Age) down and to the right. Rows or columns past the table are ignored.
    /// </summary>
    public void PasteProfileData(string text, int rowIndex, int columnIndex)
    {
        if (string.IsNullOrEmpty(text) || rowIndex < 0 || rowIndex >= Rows.Count)
        {
            return;
        }

        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
        // A copied range ends with a line break, which would otherwise paste an empty line.
        if (lines.Count > 1 && lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }

        for (var lineIndex = 0; lineIndex < lines.Count && rowIndex + lineIndex < Rows.Count; lineIndex++)
        {
            var row = Rows[rowIndex + lineIndex];
            var cells = lines[lineIndex].Split('\t');
            for (var cellIndex = 0; cellIndex < cells.Length; cellIndex++)
            {
                switch (Math.Clamp(columnIndex, 0, 1) + cellIndex)
                {
                    case 0:
                        row.Lrn = cells[cellIndex];
                        break;
                    case 1:
                        row.Age = cells[cellIndex];
                        break;
                }
            }
        }

        CommitTableEdits(false);
    }

    /// <summary>
    /// Writes the edited rows' LRN and age to their learners and saves the advisory roster once.
    /// Nothing is saved when no row changed.
    /// </summary>
    public void CommitTableEdits(bool sortStudents)
    {
        var changed = false;
        foreach (var row in _editedRows.Where(row => row.SourceStudent is not null))
        {
            var student = row.SourceStudent!;
            if (!string.Equals(student.Lrn, row.Lrn, StringComparison.Ordinal))
            {
                student.Lrn = row.Lrn;
                changed = true;
            }

            if (!string.Equals(student.Age, row.Age, StringComparison.Ordinal))
            {
                student.Age = row.Age;
                changed = true;
            }
        }

        _editedRows.Clear();
        if (!changed)
        {
            return;
        }

        _isCommitting = true;
        try
        {
            _mainViewModel.CommitAdvisoryStudentProfileChanges(sortStudents);
        }
        finally
        {
            _isCommitting = false;
        }
    }

    /// <summary>
    /// Rows report each LRN or age change here; commitNow saves at once instead of waiting for
    /// the edit to end.
    /// </summary>
    private void MarkEdited(ClassProfileStudentRow row, bool commitNow)
    {
        _editedRows.Add(row);
        if (commitNow)
        {
            CommitTableEdits(false);
        }
    }

    private static string BuildDisplayName(Student student)
    {
        if (!string.IsNullOrWhiteSpace(student.Name))
        {
            return student.Name.Trim();
        }

        var firstName = string.Join(" ", new[] { student.FirstName, student.MiddleInitial }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part.Trim()));
        return string.IsNullOrWhiteSpace(student.LastName)
            ? firstName
            : string.IsNullOrWhiteSpace(firstName) ? student.LastName.Trim() : $"{student.LastName.Trim()}, {firstName}";
    }

    private static string KeepDigits(string? value, int maximumLength)
    {
        var digits = new string((value ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        return digits.Length > maximumLength ? digits[..maximumLength] : digits;
    }
}
