/*
 * A learner row whose setters all go through Set, which assigns and raises PropertyChanged with
 * the property's name only when the new value differs under EqualityComparer<T>.Default, so
 * bindings refresh. Scores are ObservableCollections of nullable doubles, a blank score being
 * null. Replacing a whole list notifies through PropertyChanged, while edits inside a list notify
 * only through the collection's own events. ActiveQuarter and HighlightedCells carry NotMapped, so
 * Entity Framework Core does not store them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;

namespace CyreDor.Core.Models;

/// <summary>
/// A learner of the advisory class or of a subject class record. Q1 to Q4 hold the quarter score
/// columns, the Extra lists the added columns, and ActiveQuarter the list of the quarter shown.
/// </summary>
public class Student : INotifyPropertyChanged
{
    private int _id;
    private string _name = string.Empty;
    private string _lastName = string.Empty;
    private string _firstName = string.Empty;
    private string _middleInitial = string.Empty;
    private string _lrn = string.Empty;
    private string _age = string.Empty;
    private bool _isFemale;
    private string _status = string.Empty;
    private string _statusQuarter = string.Empty;
    private double _final;
    private string _remarks = string.Empty;
    /// <summary>
    /// Every list starts empty rather than null, so code reading a newly constructed Student gets a
    /// usable collection.
    /// </summary>
    private ObservableCollection<double?> _q1 = new();
    private ObservableCollection<double?> _q2 = new();
    private ObservableCollection<double?> _q3 = new();
    private ObservableCollection<double?> _q4 = new();
    private ObservableCollection<double?> _q1Extra = new();
    private ObservableCollection<double?> _q2Extra = new();
    private ObservableCollection<double?> _q3Extra = new();
    private ObservableCollection<double?> _q4Extra = new();
    /// <summary>
    /// ActiveQuarter starts as a separate empty list; it shares a quarter's items only once that
    /// quarter's collection instance is assigned to it.
    /// </summary>
    private ObservableCollection<double?> _activeQuarter = new();
    /// <summary>
    /// Replacing the whole dictionary raises PropertyChanged, but adding or changing an entry in
    /// place raises nothing, because Dictionary gives no change notice.
    /// </summary>
    private Dictionary<string, bool> _highlightedCells = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Id { get => _id; set => Set(ref _id, value); }
    public string Name { get => _name; set => Set(ref _name, value); }
    public string LastName { get => _lastName; set => Set(ref _lastName, value); }
    public string FirstName { get => _firstName; set => Set(ref _firstName, value); }
    public string MiddleInitial { get => _middleInitial; set => Set(ref _middleInitial, value); }
    public string Lrn { get => _lrn; set => Set(ref _lrn, value); }
    public string Age { get => _age; set => Set(ref _age, value); }
    public bool IsFemale { get => _isFemale; set => Set(ref _isFemale, value); }
    public string Status { get => _status; set => Set(ref _status, value); }
    public string StatusQuarter { get => _statusQuarter; set => Set(ref _statusQuarter, value); }
    public double Final { get => _final; set => Set(ref _final, value); }
    public string Remarks { get => _remarks; set => Set(ref _remarks, value); }
    public ObservableCollection<double?> Q1 { get => _q1; set => Set(ref _q1, value); }
    public ObservableCollection<double?> Q2 { get => _q2; set => Set(ref _q2, value); }
    public ObservableCollection<double?> Q3 { get => _q3; set => Set(ref _q3, value); }
    public ObservableCollection<double?> Q4 { get => _q4; set => Set(ref _q4, value); }
    public ObservableCollection<double?> Q1Extra { get => _q1Extra; set => Set(ref _q1Extra, value); }
    public ObservableCollection<double?> Q2Extra { get => _q2Extra; set => Set(ref _q2Extra, value); }
    public ObservableCollection<double?> Q3Extra { get => _q3Extra; set => Set(ref _q3Extra, value); }
    public ObservableCollection<double?> Q4Extra { get => _q4Extra; set => Set(ref _q4Extra, value); }

    [NotMapped]
    public ObservableCollection<double?> ActiveQuarter { get => _activeQuarter; set => Set(ref _activeQuarter, value); }

    [NotMapped]
    public Dictionary<string, bool> HighlightedCells { get => _highlightedCells; set => Set(ref _highlightedCells, value); }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // For the collection properties this is reference equality, so assigning the same list
        // instance again does nothing even if its contents changed; for double, NaN counts as
        // equal to NaN.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        // No event is raised when nobody is subscribed; when Set is called from a setter,
        // CallerMemberName supplies that property's name.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
