/*
 * Declares private helper types nested in QuarterViewModel: a readonly style key with value
 * equality over four fields, small immutable records for gradesheet, class-ranking and
 * grade-upload data, and an enum of two name-upload layouts.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class QuarterViewModel : ObservableObject
{
    private readonly partial struct GradesheetStyleKey : IEquatable<GradesheetStyleKey>
    {
        public bool Equals(GradesheetStyleKey other)
        {
            // Two keys are equal only when all four fields match, and the && chain stops at the
            // first mismatch.
            return eiw == other.eiw &&
                   eix == other.eix &&
                   eiy == other.eiy &&
                   eiz == other.eiz;
        }

        /// <summary>
        /// Lets callers unpack a key with tuple syntax, e.g. var (baseId, formatId, locked, hidden)
        /// = key;
        /// </summary>
        public void Deconstruct(out uint BaseStyleId, out uint? NumberFormatId, out bool Locked, out bool Hidden)
        {
            BaseStyleId = this.BaseStyleId;
            NumberFormatId = this.NumberFormatId;
            Locked = this.Locked;
            Hidden = this.Hidden;
        }
    }

    private sealed record GradesheetWorkbookTarget(GradesheetTemplateSubject Subject, string OutputPath);
    private sealed record ClassRankingSubjectExportColumn(int SubjectIndex, string SubjectName);
    private sealed record ClassRankingTemplateNameParts(string LastName, string FirstName, string MiddleInitial);
    private sealed record GradesheetStudentExportRow(string Name, bool IsFemale);
    /// <summary>
    /// Grade is nullable, so a row can carry a name without a grade.
    /// </summary>
    private sealed record GradeUploadRow(string Name, double? Grade);

    private enum NameUploadFormat
    {
        LegacyNameColumn = 0,
        SplitNameColumns = 1,
    }
}
