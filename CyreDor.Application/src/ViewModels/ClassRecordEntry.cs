/*
 * Holds the settings of one class record as observable text and flags. These cover subject, grade
 * and section, three named components with percentage strings and optional sub-component lists,
 * and three assessment percentages. Several read-only labels are computed from subject, grade and
 * section. Because those labels have no backing field, the generated change hooks raise a
 * notification for each label that reads the edited value. The static title builders trim input,
 * normalize the grade and fall back to placeholders, so labels stay readable when fields are
 * blank.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels
{
    public partial class ClassRecordEntry : ObservableObject
    {
        public const string DefaultComponent1Name = "Written/ Oral Works";
        public const string DefaultComponent2Name = "Product/ Performance Tasks";
        public const string DefaultComponent3Name = "Summative Tests and Term Examinations";

        public const string DefaultAssessmentSt1Percentage = "30";
        public const string DefaultAssessmentSt2Percentage = "30";
        public const string DefaultAssessmentTePercentage = "40";

        [ObservableProperty]
        private string subjectName = string.Empty;

        [ObservableProperty]
        private string gradeLevel = string.Empty;

        [ObservableProperty]
        private string sectionName = string.Empty;

        [ObservableProperty]
        private string component1Name = DefaultComponent1Name;

        [ObservableProperty]
        private string component2Name = DefaultComponent2Name;

        [ObservableProperty]
        private string component3Name = DefaultComponent3Name;

        /// <summary>
        /// Component percentages start at 30/50/20, unlike the 30/30/40 assessment defaults
        /// declared above. All of them are plain strings, so nothing in this class parses them or
        /// checks their total.
        /// </summary>
        [ObservableProperty]
        private string component1Percentage = "30";

        [ObservableProperty]
        private string component2Percentage = "50";

        [ObservableProperty]
        private string component3Percentage = "20";

        [ObservableProperty]
        private bool component1SubComponentsEnabled;

        [ObservableProperty]
        private bool component2SubComponentsEnabled;

        [ObservableProperty]
        private bool component3SubComponentsEnabled;

        /// <summary>
        /// Each list starts empty, and a notification is raised only when a new list is assigned;
        /// adding items to the current list raises none.
        /// </summary>
        [ObservableProperty]
        private List<ClassRecordSubComponent> component1SubComponents = new();

        [ObservableProperty]
        private List<ClassRecordSubComponent> component2SubComponents = new();

        [ObservableProperty]
        private List<ClassRecordSubComponent> component3SubComponents = new();

        [ObservableProperty]
        private string assessmentSt1Percentage = DefaultAssessmentSt1Percentage;

        [ObservableProperty]
        private string assessmentSt2Percentage = DefaultAssessmentSt2Percentage;

        [ObservableProperty]
        private string assessmentTePercentage = DefaultAssessmentTePercentage;

        public string DisplayTitle =>
            !string.IsNullOrWhiteSpace(SubjectName)
                ? SubjectName.Trim()
                : "Class";

        /// <summary>
        /// Example: subject "math" with grade "Grade  7" gives "MATH 7", because the grade prefix
        /// is stripped and the subject is upper-cased.
        /// </summary>
        public string ClassRecordDisplayTitle =>
            BuildSubjectGradeTitle(SubjectName, GradeLevel);

        public string ClassRecordDisplaySubtitle =>
            !string.IsNullOrWhiteSpace(SectionName)
                ? SectionName.Trim()
                : "Section __";

        public string ClassRecordDropdownLabel =>
            $"{ClassRecordDisplayTitle} - {ClassRecordDisplaySubtitle}";

        /// <summary>
        /// Puts "Grade" before the trimmed grade without stripping a prefix already typed; blank
        /// parts become placeholders, e.g. grade "7" with a blank section gives "Grade 7 - Section
        /// __".
        /// </summary>
        public string DisplaySubtitle
        {
            get
            {
                var grade = string.IsNullOrWhiteSpace(GradeLevel)
                    ? "Grade __"
                    : $"Grade {GradeLevel.Trim()}";

                var section = string.IsNullOrWhiteSpace(SectionName)
                    ? "Section __"
                    : SectionName.Trim();

                return $"{grade} - {section}";
            }
        }

        public static string BuildSubjectGradeTitle(string? subjectName, string? gradeLevel)
        {
            var normalizedSubject = (subjectName ?? string.Empty).Trim();
            var normalizedGrade = NormalizeGradeLevelForDisplay(gradeLevel);

            // The result falls back to "Class" only when both parts are blank; a blank subject
            // with a grade yields "SUBJECT" followed by the grade.
            if (string.IsNullOrWhiteSpace(normalizedSubject) && string.IsNullOrWhiteSpace(normalizedGrade))
            {
                return "Class";
            }

            // Upper-casing follows the current culture, so the same subject can render differently
            // under different culture settings.
            var textInfo = CultureInfo.CurrentCulture.TextInfo;
            var title = string.IsNullOrWhiteSpace(normalizedSubject)
                ? "SUBJECT"
                : textInfo.ToUpper(normalizedSubject);

            return string.IsNullOrWhiteSpace(normalizedGrade)
                ? title
                : $"{title} {normalizedGrade}";
        }

        /// <summary>
        /// Appends the trimmed section after a space, e.g. "Science", "10", " A " gives "SCIENCE 10
        /// A"; a blank section leaves the base title unchanged.
        /// </summary>
        public static string BuildSubjectGradeSectionTitle(string? subjectName, string? gradeLevel, string? sectionName)
        {
            var baseTitle = BuildSubjectGradeTitle(subjectName, gradeLevel);
            var normalizedSection = (sectionName ?? string.Empty).Trim();

            return string.IsNullOrWhiteSpace(normalizedSection)
                ? baseTitle
                : $"{baseTitle} {normalizedSection}";
        }

        public override string ToString()
        {
            return ClassRecordDropdownLabel;
        }

        /// <summary>
        /// Each hook raises notifications only for the computed labels that read this value, so a
        /// new label built from these fields must be added to the matching hooks or bound views
        /// will not refresh.
        /// </summary>
        partial void OnSubjectNameChanged(string value)
        {
            OnPropertyChanged(nameof(DisplayTitle));
            OnPropertyChanged(nameof(ClassRecordDisplayTitle));
            OnPropertyChanged(nameof(ClassRecordDropdownLabel));
        }

        partial void OnGradeLevelChanged(string value)
        {
            OnPropertyChanged(nameof(DisplaySubtitle));
            OnPropertyChanged(nameof(ClassRecordDisplayTitle));
            OnPropertyChanged(nameof(ClassRecordDropdownLabel));
        }

        partial void OnSectionNameChanged(string value)
        {
            OnPropertyChanged(nameof(DisplaySubtitle));
            OnPropertyChanged(nameof(ClassRecordDisplaySubtitle));
            OnPropertyChanged(nameof(ClassRecordDropdownLabel));
        }

        private static string NormalizeGradeLevelForDisplay(string? gradeLevel)
        {
            var normalized = (gradeLevel ?? string.Empty).Trim();
            // Blank or null input returns an empty string, which the title builder treats as a
            // missing grade.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            // Strip common prefixes that users may edit manually.
            var prefixes = new[] { "Grade", "GRADE", "grade", "Gr.", "GR.", "gr." };
            // Matching ignores case, so any casing of "grade" or "gr." is caught. The break
            // removes at most one prefix, e.g. "Grade Gr. 5" becomes "Gr. 5".
            foreach (var prefix in prefixes)
            {
                if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    normalized = normalized.Substring(prefix.Length).Trim();
                    break;
                }
            }

            // Preserve dynamic value (e.g., X, 12, Kinder) but collapse repeated spaces.
            return string.Join(" ", normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
