/*
 * Describes a class for a random picker by name, optional subject, student names and per-student
 * gender flags, and picks which class option to preselect from a preferred name. Matching reduces
 * names to upper-case letters and digits, then also compares them with any leading "GRADE" before
 * a digit removed. FindPreferredClassOption falls back to the first option when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreDor.Application.ViewModels;

public sealed class RandomPickerClassOption
{
    public RandomPickerClassOption(string className, IReadOnlyList<string> studentNames, IReadOnlyDictionary<string, bool>? studentIsFemale = null, string? subjectName = null)
    {
        ClassName = string.IsNullOrWhiteSpace(className) ? "Selected Class" : className.Trim();
        StudentNames = studentNames;
        SubjectName = subjectName?.Trim() ?? string.Empty;
        // A null map becomes empty, and the copy makes TryGetStudentIsFemale ignore the case of
        // student names.
        StudentIsFemale = new Dictionary<string, bool>(studentIsFemale ?? new Dictionary<string, bool>(), StringComparer.OrdinalIgnoreCase);
    }

    public string ClassName { get; }
    public string SubjectName { get; }
    public IReadOnlyList<string> StudentNames { get; }
    public IReadOnlyDictionary<string, bool> StudentIsFemale { get; }
    public int StudentCount => StudentNames.Count;
    public string DisplayText => $"{ClassName} ({StudentCount})";

    public bool TryGetStudentIsFemale(string studentName, out bool isFemale)
    {
        return StudentIsFemale.TryGetValue(studentName, out isFemale);
    }

    public override string ToString()
    {
        return DisplayText;
    }
}

public static class RandomPickerClassOptionMatcher
{
    public static RandomPickerClassOption? FindPreferredClassOption(
        IReadOnlyList<RandomPickerClassOption> classOptions,
        string? preferredClassName)
    {
        if (classOptions.Count == 0)
        {
            return null;
        }

        // With no preferred match, the first option is returned, so only an empty list yields
        // null.
        return TryFindPreferredClassOption(classOptions, preferredClassName, out var match)
            ? match
            : classOptions[0];
    }

    public static bool TryFindPreferredClassOption(
        IEnumerable<RandomPickerClassOption> classOptions,
        string? preferredClassName,
        out RandomPickerClassOption? match)
    {
        match = null;
        string normalizedPreferred = NormalizeClassName(preferredClassName);
        if (string.IsNullOrWhiteSpace(normalizedPreferred))
        {
            return false;
        }

        string preferredCore = NormalizeClassNameCore(preferredClassName);
        foreach (var option in classOptions)
        {
            string normalizedOption = NormalizeClassName(option.ClassName);
            // A raw match or a prefix-stripped match both count, and the first matching option in
            // list order wins; "Grade 5a" matches an option named "5A" because both cores are
            // "5A".
            if (string.Equals(normalizedOption, normalizedPreferred, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(NormalizeClassNameCore(normalizedOption), preferredCore, StringComparison.OrdinalIgnoreCase))
            {
                match = option;
                return true;
            }
        }

        return false;
    }

    private static string NormalizeClassName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return new string(value.Trim()
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
    }

    private static string NormalizeClassNameCore(string? value)
    {
        string normalized = NormalizeClassName(value);
        const string prefix = "GRADE";
        // The loop strips repeated prefixes, so "GRADEGRADE7" becomes "7". "GRADEX" and a bare
        // "GRADE" stay unchanged because no digit follows the prefix.
        while (normalized.StartsWith(prefix, StringComparison.Ordinal) &&
               normalized.Length > prefix.Length &&
               char.IsDigit(normalized[prefix.Length]))
        {
            normalized = normalized[prefix.Length..];
        }

        return normalized;
    }
}
