/*
 * Three view-layer types live here. A class option turns a class record into trimmed fields, a
 * lowercase composite key and display text. A student row holds three reading-test part scores,
 * clamps each part to its maximum, marks the test as taken once any score is set, and re-announces
 * its derived total and benchmark marks on every change. A premium users view model loads licenses
 * from the admin service, keeps only premium accounts in a sorted order, and restores the previous
 * selection after each reload. That reload also runs whenever the login service reports a user
 * change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using System.Windows;

namespace CyreDor.Application.ViewModels;

public sealed class PhilIriClassOption
{
    public PhilIriClassOption(int classIndex, ClassRecordEntry entry)
    {
        ClassIndex = classIndex;
        SubjectName = entry.SubjectName?.Trim() ?? string.Empty;
        GradeLevel = entry.GradeLevel?.Trim() ?? string.Empty;
        SectionName = entry.SectionName?.Trim() ?? string.Empty;
        // The key uses the trimmed parts, so "Math ", "7", "A" and "Math", "7", "A" both give
        // "math|7|a"; a null part contributes an empty segment, as in "math||a".
        ClassKey = $"{SubjectName}|{GradeLevel}|{SectionName}".ToLowerInvariant();
    }

    public int ClassIndex { get; }
    public string ClassKey { get; }
    public string SubjectName { get; }
    public string GradeLevel { get; }
    public string SectionName { get; }

    /// <summary>
    /// An empty grade falls back to the placeholder "Grade Level", and a stored "Grade 7" is
    /// reduced to "7" before the prefix is added, so the text is "Grade 7" and never "Grade Grade
    /// 7".
    /// </summary>
    public string GradeLevelText =>
        !string.IsNullOrWhiteSpace(GradeLevel) ? $"Grade {NormalizeGradeText(GradeLevel)}" : "Grade Level";

    public string SectionText =>
        !string.IsNullOrWhiteSpace(SectionName) ? SectionName : "Section";

    public string DisplayName =>
        ClassRecordEntry.BuildSubjectGradeSectionTitle(SubjectName, GradeLevel, SectionName);

    public override string ToString() => DisplayName;

    private static string NormalizeGradeText(string gradeLevel)
    {
        var text = gradeLevel.Trim();
        return text.StartsWith("Grade", StringComparison.OrdinalIgnoreCase)
            ? text["Grade".Length..].Trim()
            : text;
    }
}

public sealed partial class PhilIriStudentRow : ObservableObject
{
    /// <summary>
    /// Guards against re-entry: writing the clamped value back fires the same change hook again,
    /// and this flag makes that nested call skip normalization.
    /// </summary>
    private bool _isNormalizingScores;

    public PhilIriStudentRow(int number, string studentKey, string studentName, bool isFemale, PhilIriStudentStore? storedRow)
    {
        Number = number;
        StudentKey = studentKey;
        StudentName = studentName;
        IsFemale = isFemale;
        // A missing stored row leaves the test untaken and all three scores null.
        HasTakenTest = storedRow?.HasTakenTest == true;
        // These assignments go through the generated setters, so the change hooks run here too: a
        // stored 9 is clamped to 7, and any stored score sets HasTakenTest.
        LiteralCorrect = storedRow?.LiteralCorrect;
        InferentialCorrect = storedRow?.InferentialCorrect;
        CriticalCorrect = storedRow?.CriticalCorrect;
    }

    public int Number { get; }
    public string StudentKey { get; }

    [ObservableProperty]
    private string studentName = string.Empty;

    [ObservableProperty]
    private bool isFemale;

    [ObservableProperty]
    private bool hasTakenTest;

    [ObservableProperty]
    private int? literalCorrect;

    [ObservableProperty]
    private int? inferentialCorrect;

    [ObservableProperty]
    private int? criticalCorrect;

    /// <summary>
    /// Null parts count as zero; the part maxima 7 + 7 + 6 add up to the 20 used as the total
    /// maximum.
    /// </summary>
    public int TotalScore => (LiteralCorrect ?? 0) + (InferentialCorrect ?? 0) + (CriticalCorrect ?? 0);
    public string TotalMarkText => HasTakenTest ? $"{TotalScore}/{PhilIriViewModelTotalMaxScore}" : string.Empty;
    /// <summary>
    /// With 14 as the threshold, a total of 13 is below and 14 is at or above; while the test is
    /// untaken, both checks are false and both marks stay empty.
    /// </summary>
    public bool IsBelowBenchmark => HasTakenTest && TotalScore < PhilIriViewModelPassingScore;
    public bool IsAtOrAboveBenchmark => HasTakenTest && TotalScore >= PhilIriViewModelPassingScore;
    public string BelowBenchmarkMark => IsBelowBenchmark ? "✓" : string.Empty;
    public string AtOrAboveBenchmarkMark => IsAtOrAboveBenchmark ? "✓" : string.Empty;

    private static int PhilIriViewModelTotalMaxScore => 20;
    private static int PhilIriViewModelPassingScore => 14;

    private void NormalizeScore(int? value, int maxScore, Action<int?> apply)
    {
        if (_isNormalizingScores)
            return;

        // Example: 9 with max 7 becomes 7, and -3 becomes 0; null passes through unchanged.
        var normalized = value is null ? null : (int?)Math.Clamp(value.Value, 0, maxScore);
        // Values already in range, and nulls, return here without writing back, so no extra change
        // event is raised.
        if (normalized == value)
            return;

        _isNormalizingScores = true;
        try
        {
            apply(normalized);
        }
        finally
        {
            _isNormalizingScores = false;
        }
    }

    private void MarkTakenIfScoreExists(int? value)
    {
        if (value.HasValue && !HasTakenTest)
            HasTakenTest = true;
    }

    private void NotifyComputedProperties()
    {
        OnPropertyChanged(nameof(TotalScore));
        OnPropertyChanged(nameof(TotalMarkText));
        OnPropertyChanged(nameof(IsBelowBenchmark));
        OnPropertyChanged(nameof(IsAtOrAboveBenchmark));
        OnPropertyChanged(nameof(BelowBenchmarkMark));
        OnPropertyChanged(nameof(AtOrAboveBenchmarkMark));
    }

    partial void OnHasTakenTestChanged(bool value) => NotifyComputedProperties();

    partial void OnLiteralCorrectChanged(int? value)
    {
        NormalizeScore(value, 7, normalized => LiteralCorrect = normalized);
        // This gets the raw value, which is non-null whenever the clamped one is; setting a score
        // back to null never clears HasTakenTest.
        MarkTakenIfScoreExists(value);
        NotifyComputedProperties();
    }

    partial void OnInferentialCorrectChanged(int? value)
    {
        NormalizeScore(value, 7, normalized => InferentialCorrect = normalized);
        MarkTakenIfScoreExists(value);
        NotifyComputedProperties();
    }

    partial void OnCriticalCorrectChanged(int? value)
    {
        NormalizeScore(value, 6, normalized => CriticalCorrect = normalized);
        MarkTakenIfScoreExists(value);
        NotifyComputedProperties();
    }
}

public partial class PremiumUsersViewModel : ObservableObject
{
    [ObservableProperty]
    private ActivationLicenseRow? selectedPremiumUser;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isConfigured;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private string configurationMessage = string.Empty;

    public string PageTitle => "Premium Accounts";
    public string PageSubtitle => "Display CyreDor users who activated Premium Account through PayMongo.";

    public System.Collections.ObjectModel.ObservableCollection<ActivationLicenseRow> PremiumUsers { get; } = new();

    public PremiumUsersViewModel()
    {
        RefreshConfigurationStatus();
        // Every UsersChanged event starts a reload. The returned task is discarded, so neither the
        // constructor nor the handler waits for it.
        LoginSecurityService.UsersChanged += () => _ = RefreshPremiumUsersAsync();
    }

    public void RefreshConfigurationStatus()
    {
        // The endpoint and key status is read again each time, so configuration edits show up on
        // the next refresh.
        var status = LicenseAdminService.GetStatus();
        IsConfigured = status.IsConfigured;
        ConfigurationMessage = status.IsConfigured
            ? "Connected to " + status.AdminEndpointUrl
            : "Add AdminEndpointUrl and AdminApiKey to activation-config.json to load premium accounts.";
    }

    [RelayCommand]
    public async Task RefreshPremiumUsersAsync()
    {
        // A call made while a load is running returns at once and is not queued.
        if (IsBusy) return;
        try
        {
            IsBusy = true;
            StatusMessage = "Loading premium accounts...";
            RefreshConfigurationStatus();

            var response = await LicenseAdminService.ListLicensesAsync();
            // On failure the previously loaded list and selection are left untouched.
            if (!response.IsSuccess)
            {
                AppMessageBox.Show(string.IsNullOrWhiteSpace(response.Message) ? "Could not load premium accounts." : response.Message,
                    "Premium Accounts", MessageBoxImage.Warning);
                StatusMessage = "Premium accounts were not loaded.";
                return;
            }

            // The selected id is captured before clearing so the same account can be selected
            // again after the reload.
            var selectedId = SelectedPremiumUser?.Id ?? string.Empty;
            PremiumUsers.Clear();
            // Newest first by paid date, then activation date, then creation date; rows with none
            // of these sort last through MinValue, and ties are ordered by last name, then first
            // name.
            foreach (var item in response.Licenses
                .Where(user => user.IsPremiumAccount)
                .OrderByDescending(user => user.PremiumPaidAt ?? user.ActivatedAt ?? user.CreatedAt ?? DateTime.MinValue)
                .ThenBy(user => user.LastName)
                .ThenBy(user => user.FirstName))
            {
                PremiumUsers.Add(item);
            }

            // The id match ignores case; if the old account is gone, the first row is selected,
            // and an empty list leaves the selection null.
            SelectedPremiumUser = PremiumUsers.FirstOrDefault(user => string.Equals(user.Id, selectedId, StringComparison.OrdinalIgnoreCase))
                ?? PremiumUsers.FirstOrDefault();
            // Example: one row gives "Loaded 1 premium account." and three rows give "Loaded 3
            // premium accounts."
            StatusMessage = $"Loaded {PremiumUsers.Count} premium account{(PremiumUsers.Count == 1 ? string.Empty : "s")}.";
        }
        finally
        {
            // Runs on the early failure return and on exceptions too, so the busy guard never
            // stays set.
            IsBusy = false;
        }
    }
}
