/*
 * One editable row of the class profile table. It holds a learner's display number and name, and
 * LRN and age text kept as digits only. When a user sets LRN or age and the normalized value
 * really changes, the row reports itself through the callback with commitNow false, so the owner
 * only queues it. Number and Name changes are never reported. The silent setters refresh bindings
 * without queuing an edit.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public sealed class ClassProfileStudentRow : ObservableObject
{
    /// <summary>
    /// Called by the owning view model's edit tracker. This class always passes false, so no setter
    /// here forces an immediate commit.
    /// </summary>
    private readonly Action<ClassProfileStudentRow, bool> markEdited;
    private string number = string.Empty;
    private string name = string.Empty;
    private string lrn = string.Empty;
    private string age = string.Empty;

    public ClassProfileStudentRow(string number, string name, string lrn, string age, Student sourceStudent, Action<ClassProfileStudentRow, bool> markEdited)
    {
        this.number = number;
        this.name = name;
        // The stored value is normalized from the start, and construction reports no edit.
        this.lrn = ClassProfileViewModel.NormalizeLrn(lrn);
        this.age = ClassProfileViewModel.NormalizeAge(age);
        SourceStudent = sourceStudent;
        this.markEdited = markEdited;
    }

    public Student? SourceStudent { get; }

    public string Number
    {
        get => number;
        set => SetProperty(ref number, value);
    }

    public string Name
    {
        get => name;
        set => SetProperty(ref name, value);
    }

    public string Lrn
    {
        get => lrn;
        set
        {
            // For example, "1234 5678 9012 34" keeps 14 digits, which are cut to "123456789012".
            var normalized = ClassProfileViewModel.NormalizeLrn(value);
            if (SetProperty(ref lrn, normalized))
            {
                markEdited(this, false);
            }
        }
    }

    public string Age
    {
        get => age;
        set
        {
            var normalized = ClassProfileViewModel.NormalizeAge(value);
            if (SetProperty(ref age, normalized))
            {
                markEdited(this, false);
            }
        }
    }

    /// <summary>
    /// Raises Name change notification but never calls markEdited, so the row is not queued for a
    /// commit.
    /// </summary>
    internal void SetNameSilently(string value)
    {
        if (string.Equals(name, value, StringComparison.CurrentCulture))
        {
            return;
        }

        name = value;
        OnPropertyChanged(nameof(Name));
    }

    internal void SetLrnSilently(string value)
    {
        // Normalizing before the comparison means input that reduces to the stored digits raises
        // no notification.
        value = ClassProfileViewModel.NormalizeLrn(value);
        if (string.Equals(lrn, value, StringComparison.CurrentCulture))
        {
            return;
        }

        lrn = value;
        OnPropertyChanged(nameof(Lrn));
    }

    internal void SetAgeSilently(string value)
    {
        value = ClassProfileViewModel.NormalizeAge(value);
        if (string.Equals(age, value, StringComparison.CurrentCulture))
        {
            return;
        }

        age = value;
        OnPropertyChanged(nameof(Age));
    }
}
