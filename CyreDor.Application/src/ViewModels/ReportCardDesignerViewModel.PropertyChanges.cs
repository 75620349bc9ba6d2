/*
 * Partial hooks run after the designer's observable properties change, and keep derived labels,
 * command availability and field text in step with them. Template, page and zoom changes re-raise
 * the computed properties and make commands re-check whether they can run. Student and period
 * changes re-render field text, and a term change rebuilds the learner list. Selecting a field
 * copies its token key back into the category, subject, month, term and core-value pickers. While
 * that happens, isUpdatingTokenSelection is set so the token-option hook does not write a key back
 * into the field.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public sealed partial class ReportCardDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Computed properties such as TemplateFileName and HasTemplateImage read the image path but
    /// are not raised on their own, so each is raised here. The commands re-check whether they can
    /// run, so field, save and zoom actions turn on or off as an image is set or cleared.
    /// </summary>
    partial void OnTemplateImagePathChanged(string? value)
    {
        OnPropertyChanged(nameof(TemplateFileName));
        OnPropertyChanged(nameof(HasTemplateImage));
        OnPropertyChanged(nameof(LayoutStatus));
        AddTextFieldCommand.NotifyCanExecuteChanged();
        SaveAsTemplateCommand.NotifyCanExecuteChanged();
        ToggleTemplateDesignVisibilityCommand.NotifyCanExecuteChanged();
        ZoomOutDesignCommand.NotifyCanExecuteChanged();
        ZoomInDesignCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The file name and the page navigation bounds depend on the source path, so both are
    /// refreshed.
    /// </summary>
    partial void OnTemplateSourcePathChanged(string? value)
    {
        OnPropertyChanged(nameof(TemplateFileName));
        SelectPreviousTemplatePageCommand.NotifyCanExecuteChanged();
        SelectNextTemplatePageCommand.NotifyCanExecuteChanged();
    }

    partial void OnDesignWidthChanged(double value)
    {
        OnPropertyChanged(nameof(DesignSizeLabel));
    }

    partial void OnDesignHeightChanged(double value)
    {
        OnPropertyChanged(nameof(DesignSizeLabel));
    }

    /// <summary>
    /// Zoom buttons re-check whether they can run, since the new scale may now be at a zoom limit.
    /// </summary>
    partial void OnDesignZoomScaleChanged(double value)
    {
        OnPropertyChanged(nameof(DesignZoomLabel));
        ZoomOutDesignCommand.NotifyCanExecuteChanged();
        ZoomInDesignCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The field list is filtered again for the new page before the navigation and clear commands
    /// re-check, so what they see matches what is shown.
    /// </summary>
    partial void OnTemplatePageIndexChanged(int value)
    {
        OnPropertyChanged(nameof(TemplatePageLabel));
        OnPropertyChanged(nameof(LayoutStatus));
        RefreshVisibleFields();
        SelectPreviousTemplatePageCommand.NotifyCanExecuteChanged();
        SelectNextTemplatePageCommand.NotifyCanExecuteChanged();
        ClearFieldsCommand.NotifyCanExecuteChanged();
    }

    partial void OnTemplatePageCountChanged(int value)
    {
        OnPropertyChanged(nameof(TemplatePageLabel));
        SelectPreviousTemplatePageCommand.NotifyCanExecuteChanged();
        SelectNextTemplatePageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The new learner changes what every field displays, so all field text is rebuilt, not just
    /// the selected field's.
    /// </summary>
    partial void OnSelectedStudentChanged(Student? value)
    {
        OnPropertyChanged(nameof(SelectedStudentLabel));
        RefreshAllFieldText();
        SelectPreviousStudentCommand.NotifyCanExecuteChanged();
        SelectNextStudentCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedPeriodOptionChanged(string value)
    {
        RefreshAllFieldText();
    }

    /// <summary>
    /// The Certificate Maker's term decides which learners are offered and exported.
    /// </summary>
    partial void OnCertificateTermNumberChanged(int value)
    {
        RefreshAvailableStudents();
    }

    /// <summary>
    /// The category flags are raised so the category-specific pickers show or hide. The filtered
    /// list is rebuilt with null, unlike the field-selection path, which passes the field's own
    /// option.
    /// </summary>
    partial void OnSelectedTokenCategoryChanged(string value)
    {
        OnPropertyChanged(nameof(IsAttendanceTokenCategorySelected));
        OnPropertyChanged(nameof(IsGradesTokenCategorySelected));
        OnPropertyChanged(nameof(IsBehaviourTokenCategorySelected));
        OnPropertyChanged(nameof(IsStandardFieldPickerVisible));
        RefreshFilteredTokenOptions(null);
    }

    partial void OnSelectedTokenOptionChanged(ReportCardTokenOption? value)
    {
        // Set while pickers are synced from a selected field. Returning here stops that sync from
        // rewriting the field's token key.
        if (isUpdatingTokenSelection)
        {
            return;
        }

        // The write happens only when the keys differ. The stored key comes from
        // BuildTokenSelection, not value.Key, so the field may get a scoped form of the plain key
        // it was compared with.
        if (SelectedField is not null
            && value is not null
            && !string.Equals(SelectedField.TokenKey, value.Key, StringComparison.Ordinal))
        {
            string tokenKey = BuildTokenSelection(value).Item1;
            SelectedField.TokenKey = tokenKey;
        }
    }

    partial void OnSelectedFieldChanged(ReportCardDesignerFieldViewModel? oldValue, ReportCardDesignerFieldViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.IsSelected = false;
        }

        if (newValue is not null)
        {
            newValue.IsSelected = true;
            string selectedTokenKey = newValue.TokenKey;

            // For a scoped key, the plain token part is used for the later option lookup. If no
            // subject matches, the ?? keeps the current subject.
            if (TryParseGradesScopedTokenKey(newValue.TokenKey, out string gradeSubjectKey, out string gradesTokenKey))
            {
                selectedTokenKey = gradesTokenKey;
                isUpdatingTokenSelection = true;
                try
                {
                    SelectedGradeSubjectOption = GradeSubjectOptions.FirstOrDefault(option =>
                        string.Equals(option.Key, gradeSubjectKey, StringComparison.OrdinalIgnoreCase))
                        ?? SelectedGradeSubjectOption;
                }
                finally
                {
                    isUpdatingTokenSelection = false;
                }
            }

            if (TryParseAttendanceScopedTokenKey(newValue.TokenKey, out string attendanceMonthKey, out string attendanceTokenKey))
            {
                selectedTokenKey = attendanceTokenKey;
                isUpdatingTokenSelection = true;
                try
                {
                    SelectedAttendanceMonthOption = AttendanceMonthOptions.FirstOrDefault(option =>
                        string.Equals(option.Key, attendanceMonthKey, StringComparison.OrdinalIgnoreCase))
                        ?? SelectedAttendanceMonthOption;
                }
                finally
                {
                    isUpdatingTokenSelection = false;
                }
            }

            // Behaviour keys carry both a term and a core value, and each picker falls back to its
            // current choice when nothing matches.
            if (TryParseBehaviourScopedTokenKey(newValue.TokenKey, out string behaviourTermKey, out string behaviourCoreValueKey, out string behaviourTokenKey))
            {
                selectedTokenKey = behaviourTokenKey;
                isUpdatingTokenSelection = true;
                try
                {
                    SelectedBehaviourTermOption = BehaviourTermOptions.FirstOrDefault(option =>
                        string.Equals(option.Key, behaviourTermKey, StringComparison.OrdinalIgnoreCase))
                        ?? SelectedBehaviourTermOption;
                    SelectedBehaviourCoreValueOption = BehaviourCoreValueOptions.FirstOrDefault(option =>
                        string.Equals(option.Key, behaviourCoreValueKey, StringComparison.OrdinalIgnoreCase))
                        ?? SelectedBehaviourCoreValueOption;
                }
                finally
                {
                    isUpdatingTokenSelection = false;
                }
            }

            // The match is exact and ordinal. If no option has the key, the category and filtered
            // list stay as they were.
            ReportCardTokenOption? tokenOption = TokenOptions.FirstOrDefault(option => option.Key == selectedTokenKey);
            if (tokenOption is not null)
            {
                isUpdatingTokenSelection = true;
                try
                {
                    // Changing the category fires its hook, which rebuilds the list with null. The
                    // call after it rebuilds the list again with this option, so the field's
                    // option ends up selected.
                    SelectedTokenCategory = tokenOption.Category;
                    RefreshFilteredTokenOptions(tokenOption);
                }
                finally
                {
                    isUpdatingTokenSelection = false;
                }
            }
        }

        // This still runs when the selection is cleared, so all field-editing commands turn off
        // when no field is selected.
        OnPropertyChanged(nameof(HasSelectedField));
        OnPropertyChanged(nameof(HasEditableSelectedField));
        RemoveSelectedFieldCommand.NotifyCanExecuteChanged();
        DuplicateSelectedFieldCommand.NotifyCanExecuteChanged();
        IncreaseSelectedFieldFontSizeCommand.NotifyCanExecuteChanged();
        DecreaseSelectedFieldFontSizeCommand.NotifyCanExecuteChanged();
        SelectTextColorCommand.NotifyCanExecuteChanged();
    }
}
