/*
 * Holds the mobile account of one student's parent as a bindable row, with fixed student details
 * plus an editable parent name and credentials taken from an optional stored record. Username,
 * Password and Pin are generated observable properties whose change hooks re-raise HasAccount and
 * StatusText so bound views stay current.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public sealed partial class AdvisoryParentMobileAccountRow : ObservableObject
{
    public AdvisoryParentMobileAccountRow(
        int number,
        string studentNumber,
        string studentKey,
        string studentName,
        AdvisoryParentMobileAccountStoreRow? storedAccount)
    {
        Number = number;
        StudentNumber = studentNumber;
        StudentKey = studentKey;
        StudentName = studentName;
        // A missing record or a blank stored name falls back to "Parent/Guardian of " plus the
        // student name, trimmed. For example, an empty studentName yields "Parent/Guardian of".
        // The null-conditional check means the else branch only runs with a non-null record.
        ParentName = string.IsNullOrWhiteSpace(storedAccount?.ParentName)
            ? $"{$"Parent/Guardian of {studentName}".Trim()}"
            : storedAccount.ParentName;
        Username = storedAccount?.Username ?? string.Empty;
        Password = storedAccount?.Password ?? string.Empty;
        Pin = storedAccount?.Pin ?? string.Empty;
        CreatedAtUtc = storedAccount?.CreatedAtUtc ?? default;
    }

    public int Number { get; }
    public string StudentNumber { get; }
    public string StudentKey { get; }
    public string StudentName { get; }

    /// <summary>
    /// ParentName plays no part here; only the three credentials must be non-whitespace.
    /// </summary>
    public bool HasAccount => !string.IsNullOrWhiteSpace(Username) &&
                              !string.IsNullOrWhiteSpace(Password) &&
                              !string.IsNullOrWhiteSpace(Pin);

    public string StatusText => HasAccount ? "Ready" : "Needs account";

    [ObservableProperty]
    private DateTime createdAtUtc;

    [ObservableProperty]
    private string parentName = string.Empty;

    [ObservableProperty]
    private string username = string.Empty;

    [ObservableProperty]
    private string password = string.Empty;

    [ObservableProperty]
    private string pin = string.Empty;

    /// <summary>
    /// The computed properties have no setters of their own, so these notifications are the only
    /// way bindings learn that they changed.
    /// </summary>
    private void RefreshAccountState()
    {
        OnPropertyChanged(nameof(HasAccount));
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// ParentName has no hook, so editing it leaves HasAccount and StatusText unchanged.
    /// </summary>
    partial void OnUsernameChanged(string value) => RefreshAccountState();
    partial void OnPasswordChanged(string value) => RefreshAccountState();
    partial void OnPinChanged(string value) => RefreshAccountState();
}
