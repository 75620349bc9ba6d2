/*
 * Models a student-by-task checklist grid: each row holds a number, a student name and an
 * observable list of cells, and each cell pairs a student with a task id and a checked flag that
 * raises change notification.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CyreDor.UI.Views;

public sealed class TaskTrackerStudentRow
{
    public TaskTrackerStudentRow(int number, string studentName)
    {
        Number = number;
        StudentName = studentName;
    }

    public int Number { get; }

    public string StudentName { get; }

    public ObservableCollection<TaskTrackerCheckCell> Cells { get; } = new();
}

public sealed class TaskTrackerCheckCell : INotifyPropertyChanged
{
    private bool isChecked;

    public TaskTrackerCheckCell(string studentName, string taskId, bool isChecked)
    {
        StudentName = studentName;
        TaskId = taskId;
        // Writes the field directly, so the initial state raises no change notification.
        this.isChecked = isChecked;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string StudentName { get; }

    public string TaskId { get; }

    public bool IsChecked
    {
        get => isChecked;
        set
        {
            // Setting the same value returns early and raises no PropertyChanged.
            if (isChecked == value)
            {
                return;
            }

            isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }
}
