/*
 * Models one student row: an identity, a name, fixed checkbox flags, and a dictionary of extra
 * boolean statuses keyed by column key. The indexer reads absent keys as false, and each change to
 * the dictionary raises "Item[]" so indexer bindings refresh. SnapshotAdditionalStatuses and
 * RestoreAdditionalStatuses work as a pair to rebuild the statuses for a new column set while
 * carrying values over, whereas SyncAdditionalStatuses prunes and adds keys in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public class TaggingRow : ObservableObject
{
    private int _no;
    private int _studentId;
    private string _studentName = string.Empty;
    private bool _isFemale;
    private bool _isStatusChecked;
    private bool _isCheckedA;
    private bool _isCheckedB;
    private bool _isCheckedC;
    private readonly Dictionary<string, bool> _additionalStatuses = new();

    public int No
    {
        get => _no;
        set => SetProperty(ref _no, value);
    }

    public int StudentId
    {
        get => _studentId;
        set => SetProperty(ref _studentId, value);
    }

    public string StudentName
    {
        get => _studentName;
        set => SetProperty(ref _studentName, value);
    }

    public bool IsFemale
    {
        get => _isFemale;
        set => SetProperty(ref _isFemale, value);
    }

    public bool IsStatusChecked
    {
        get => _isStatusChecked;
        set => SetProperty(ref _isStatusChecked, value);
    }

    public bool IsCheckedA
    {
        get => _isCheckedA;
        set => SetProperty(ref _isCheckedA, value);
    }

    public bool IsCheckedB
    {
        get => _isCheckedB;
        set => SetProperty(ref _isCheckedB, value);
    }

    public bool IsCheckedC
    {
        get => _isCheckedC;
        set => SetProperty(ref _isCheckedC, value);
    }

    public bool this[string key]
    {
        get => _additionalStatuses.TryGetValue(key, out var value) && value;
        set
        {
            // An unchanged value returns early without notifying; an absent key is stored even
            // when it is set to false.
            if (_additionalStatuses.TryGetValue(key, out var previous) && previous == value)
                return;

            _additionalStatuses[key] = value;
            OnPropertyChanged("Item[]");
        }
    }

    public void EnsureAdditionalStatusKey(string key)
    {
        if (_additionalStatuses.ContainsKey(key))
            return;

        _additionalStatuses[key] = false;
        OnPropertyChanged("Item[]");
    }

    /// <summary>
    /// Returns a separate copy, so later changes to this row do not alter the snapshot.
    /// </summary>
    public Dictionary<string, bool> SnapshotAdditionalStatuses() => new(_additionalStatuses);

    /// <summary>
    /// Rebuilds from the definitions, skipping blank keys; a key is true only if previous held true
    /// for it. Example: previous {a:true, b:true} with definitions a and c yields {a:true,
    /// c:false}; a null previous makes every key false.
    /// </summary>
    public void RestoreAdditionalStatuses(IEnumerable<StatusColumnDefinition> definitions, Dictionary<string, bool>? previous)
    {
        _additionalStatuses.Clear();

        foreach (var definition in definitions)
        {
            if (string.IsNullOrWhiteSpace(definition.ColumnKey))
                continue;

            var value = previous != null
                        && previous.TryGetValue(definition.ColumnKey, out var val)
                        && val;
            _additionalStatuses[definition.ColumnKey] = value;
        }

        OnPropertyChanged("Item[]");
    }

    public void SyncAdditionalStatuses(IEnumerable<StatusColumnDefinition> definitions)
    {
        var keepKeys = definitions
            .Where(definition => !string.IsNullOrWhiteSpace(definition.ColumnKey))
            .Select(definition => definition.ColumnKey)
            .ToHashSet();

        // Keys are copied to a list first because removing entries while enumerating the
        // dictionary would throw.
        var removeKeys = _additionalStatuses.Keys.Where(key => !keepKeys.Contains(key)).ToList();
        foreach (var key in removeKeys)
            _additionalStatuses.Remove(key);

        // New keys start false; surviving keys keep their values.
        foreach (var key in keepKeys)
        {
            if (!_additionalStatuses.ContainsKey(key))
                _additionalStatuses[key] = false;
        }

        OnPropertyChanged("Item[]");
    }
}
