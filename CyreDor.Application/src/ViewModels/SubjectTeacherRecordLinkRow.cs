/*
 * Holds one subject-teacher link as a bindable row, where each attributed field becomes a
 * generated property that raises change notifications. LastSyncedText is computed from
 * LastSyncedAt, so the change hook for LastSyncedAt keeps it current.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public sealed partial class SubjectTeacherRecordLinkRow : ObservableObject
{
    [ObservableProperty]
    private string id = string.Empty;

    [ObservableProperty]
    private string subjectName = string.Empty;

    [ObservableProperty]
    private string teacherName = string.Empty;

    [ObservableProperty]
    private string linkCode = string.Empty;

    [ObservableProperty]
    private string advisoryClassCode = string.Empty;

    [ObservableProperty]
    private int learnerCount;

    [ObservableProperty]
    private string status = string.Empty;

    [ObservableProperty]
    private string notes = string.Empty;

    /// <summary>
    /// Defaults to local time at the moment the row is constructed.
    /// </summary>
    [ObservableProperty]
    private DateTime createdAt = DateTime.Now;

    [ObservableProperty]
    private DateTime? lastSyncedAt;

    /// <summary>
    /// Month abbreviation and AM/PM text follow the current culture, and a null value shows the
    /// fixed placeholder.
    /// </summary>
    public string LastSyncedText
        => LastSyncedAt.HasValue
            ? LastSyncedAt.Value.ToString("MMM d, yyyy h:mm tt", CultureInfo.CurrentCulture)
            : "Not synced yet";

    /// <summary>
    /// LastSyncedText has no backing field, so without this hook its bindings would never update.
    /// </summary>
    partial void OnLastSyncedAtChanged(DateTime? value)
        => OnPropertyChanged(nameof(LastSyncedText));
}
