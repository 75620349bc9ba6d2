/*
 * Holds one student's mobile account as a bindable row: fixed student details come from the
 * constructor, and the editable credentials start from an optional stored account record.
 * Username, Password and Pin are generated observable properties. Each of their change hooks
 * re-raises notifications for the computed HasAccount and StatusText, so bound views update their
 * status whenever a credential is edited.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public sealed partial class AdvisoryMobileAccountRow : ObservableObject
{
    public AdvisoryMobileAccountRow(
        int number,
        string studentNumber,
        string studentKey,
        string firstName,
        string lastName,
        string studentName,
        bool isFemale,
        AdvisoryMobileAccountStoreRow? storedAccount)
    {
        Number = number;
        StudentNumber = studentNumber;
        StudentKey = studentKey;
        FirstName = firstName;
        LastName = lastName;
        StudentName = studentName;
        IsFemale = isFemale;
        // With no stored account, the credentials start empty and CreatedAtUtc becomes
        // default(DateTime), so the row starts as "Needs account".
        Username = storedAccount?.Username ?? string.Empty;
        Password = storedAccount?.Password ?? string.Empty;
        Pin = storedAccount?.Pin ?? string.Empty;
        CreatedAtUtc = storedAccount?.CreatedAtUtc ?? default;
    }

    public int Number { get; }
    public string StudentNumber { get; }
    public string StudentKey { get; }
    public string FirstName { get; }
    public string LastName { get; }
    public string StudentName { get; }
    public bool IsFemale { get; }
    public string GenderText => IsFemale ? "Female" : "Male";

    /// <summary>
    /// True only when all three credentials contain non-whitespace text; a pin of "  " still counts
    /// as missing.
    /// </summary>
    public bool HasAccount => !string.IsNullOrWhiteSpace(Username) &&
                              !string.IsNullOrWhiteSpace(Password) &&
                              !string.IsNullOrWhiteSpace(Pin);

    public string StatusText => HasAccount ? "Ready" : "Needs account";

    [ObservableProperty]
    private DateTime createdAtUtc;

    [ObservableProperty]
    private string username = string.Empty;

    [ObservableProperty]
    private string password = string.Empty;

    [ObservableProperty]
    private string pin = string.Empty;

    /// <summary>
    /// HasAccount and StatusText are computed and have no backing field, so the generated setters
    /// never notify for them; this raises both names explicitly.
    /// </summary>
    private void RefreshAccountState()
    {
        OnPropertyChanged(nameof(HasAccount));
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// The toolkit's generated setter calls these after a credential value changes, so any
    /// credential edit refreshes the status.
    /// </summary>
    partial void OnUsernameChanged(string value) => RefreshAccountState();
    partial void OnPasswordChanged(string value) => RefreshAccountState();
    partial void OnPinChanged(string value) => RefreshAccountState();
}
