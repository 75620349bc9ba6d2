/*
 * Adds a check for whether any optional number is present, and two private holders for a slot's
 * index, name and teacher name.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private sealed partial record ClassRecordRuntimeSnapshot
    {
        /// <summary>
        /// Stops at the first non-null value; an empty or all-null sequence gives false.
        /// </summary>
        private static bool HasAnyValue(IEnumerable<double?> values) => values.Any(value => value.HasValue);
    }

    private sealed class SubjectSlotSnapshot
    {
        public int OldIndex { get; init; }
        public string Name { get; init; } = string.Empty;
        public string TeacherName { get; init; } = string.Empty;
    }

    private sealed class SubjectLayoutSlot
    {
        /// <summary>
        /// Nullable here, unlike the snapshot's index, so a layout slot can have no old index.
        /// </summary>
        public int? OldIndex { get; init; }
        public string Name { get; init; } = string.Empty;
        public string TeacherName { get; init; } = string.Empty;
    }
}
