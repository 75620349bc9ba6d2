/*
 * Plain data holder for one integrated subject: main subject name and index, a start index,
 * sub-subject names, and a final-grade flag.
 */
using System.Collections.Generic;

namespace CyreDor.Application.ViewModels
{
    public class IntegratedSubjectDefinition
    {
        public string MainSubjectName { get; set; } = string.Empty;
        public int MainSubjectIndex { get; set; }
        /// <summary>
        /// Defaults to true, so a new definition counts toward the final grade unless cleared.
        /// </summary>
        public bool IsIncludedInFinalGrade { get; set; } = true;
        public int StartIndex { get; set; }
        public List<string> SubSubjectNames { get; set; } = new List<string>();
    }
}
