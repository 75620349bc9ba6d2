/*
 * Replaces the whole contents in one step. Items go straight into the inner list without a notice
 * per item, and then Count, the indexer and a single Reset are announced.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace CyreDor.Application.Collections;

/// <summary>
/// An ObservableCollection whose bulk change raises one Reset instead of one event per item.
/// </summary>
public class BulkObservableCollection<T> : ObservableCollection<T>
{
    public BulkObservableCollection()
    {
    }

    public BulkObservableCollection(IEnumerable<T> items)
        : base(items)
    {
    }

    public void ReplaceRange(IEnumerable<T> items)
    {
        // The items are copied first, so a sequence that reads from this collection is fully read
        // before Clear empties it.
        var replacement = items.ToList();
        CheckReentrancy();
        Items.Clear();
        foreach (var item in replacement)
        {
            Items.Add(item);
        }

        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
