/*
 * Holds one seat with a fixed row and column plus a student assignment; changing the student
 * raises PropertyChanged so bound views refresh.
 */
using System.ComponentModel;

namespace CyreDor.UI.Views;

public sealed class SeatPlanCell : INotifyPropertyChanged
{
    private string selectedStudent;

    public SeatPlanCell(int seatNumber, int rowNumber, int columnNumber, string selectedStudent)
    {
        SeatNumber = seatNumber;
        RowNumber = rowNumber;
        ColumnNumber = columnNumber;
        // Sets the field directly, so construction raises no event.
        this.selectedStudent = selectedStudent;
    }

    public int SeatNumber { get; }

    public int RowNumber { get; }

    public int ColumnNumber { get; }

    /// <summary>
    /// Example: row 2, column 5 gives "Row 2 • Seat 5"; SeatNumber isn't used.
    /// </summary>
    public string SeatLabel => $"Row {RowNumber} • Seat {ColumnNumber}";

    public string SelectedStudent
    {
        get => selectedStudent;
        set
        {
            // Assigning an equal string raises no event.
            if (selectedStudent == value)
                return;

            selectedStudent = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedStudent)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
