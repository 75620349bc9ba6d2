/*
 * Plain data holders for attendance views: two init-only row types filled through object
 * initializers, and a class option fixed by its constructor, with no behavior or shared state.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CyreDor.Application.ViewModels
{
    /// <summary>
    /// One row per date, with morning and afternoon in and out times held as preformatted text; any
    /// label left unset stays an empty string.
    /// </summary>
    public sealed class ClassAttendanceTimeRecordRow
    {
        public DateTime Date { get; init; }
        public string DateLabel { get; init; } = string.Empty;
        public string DayLabel { get; init; } = string.Empty;
        public string MorningTimeIn { get; init; } = string.Empty;
        public string MorningTimeOut { get; init; } = string.Empty;
        public string AfternoonTimeIn { get; init; } = string.Empty;
        public string AfternoonTimeOut { get; init; } = string.Empty;
    }

    public sealed class ClassAttendanceRfidListItem
    {
        /// <summary>
        /// Number is whatever the creator assigns; nothing here computes or checks it.
        /// </summary>
        public int Number { get; init; }
        public string StudentName { get; init; } = string.Empty;
        public string GenderLabel { get; init; } = string.Empty;
        public string LoginTimeLabel { get; init; } = string.Empty;
        public string StatusLabel { get; init; } = string.Empty;
        public string Detail { get; init; } = string.Empty;
    }

    public sealed class ClassAttendanceClassOption
    {
        /// <summary>
        /// Arguments are stored as given, without null or range checks, and cannot change
        /// afterwards.
        /// </summary>
        public ClassAttendanceClassOption(int classIndex, string displayName, string contextKey, int studentCount)
        {
            ClassIndex = classIndex;
            DisplayName = displayName;
            ContextKey = contextKey;
            StudentCount = studentCount;
        }

        public int ClassIndex { get; }
        public string DisplayName { get; }
        public string ContextKey { get; }
        public int StudentCount { get; }
    }
}
