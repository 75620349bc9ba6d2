using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public partial class QuarterViewModel : ObservableObject
{
    /// <summary>
    /// An A1 cell reference inside a formula: one to three column letters and a row number, each
    /// with an optional $. Names and function calls such as "LOG10(" are not matched.
    /// </summary>
    private static readonly Regex FormulaCellReferenceRegex = new(
        @"(?<![A-Za-z0-9_$.])(?<column>\$?[A-Za-z]{1,3})(?<row>\$?\d+)(?![A-Za-z0-9_(])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Cache key for the cell formats appended to the gradesheet: the cell's original style plus
    /// the number format and protection applied on top of it.
    /// </summary>
    private readonly partial struct GradesheetStyleKey
    {
        private readonly uint eiw;
        private readonly uint? eix;
        private readonly bool eiy;
        private readonly bool eiz;

        public GradesheetStyleKey(uint baseStyleId, uint? numberFormatId, bool locked, bool hidden)
        {
            eiw = baseStyleId;
            eix = numberFormatId;
            eiy = locked;
            eiz = hidden;
        }

        public uint BaseStyleId => eiw;

        public uint? NumberFormatId => eix;

        public bool Locked => eiy;

        public bool Hidden => eiz;

        public override int GetHashCode() => HashCode.Combine(eiw, eix, eiy, eiz);
    }
}
