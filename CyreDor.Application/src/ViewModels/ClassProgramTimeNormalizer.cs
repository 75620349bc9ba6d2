/*
 * Parses loosely typed clock times such as "7", "7:30", "19" or "7pm" and rewrites them as "h:mm
 * tt" text. Each possible reading of an input is kept only if it lies between 6:00 and 20:00
 * inclusive. The earliest reading wins unless preferAfter picks the first one later than it. An
 * input with no reading in that range is rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyreDor.Application.ViewModels;

internal static class ClassProgramTimeNormalizer
{
    private static readonly TimeSpan ScheduleStart = new(6, 0, 0);
    private static readonly TimeSpan ScheduleEnd = new(20, 0, 0);
    /// <summary>
    /// The pattern only checks shape, with a one- or two-digit hour, optional minutes and an
    /// optional am/pm with or without dots; hour ranges are checked by the candidate methods and
    /// minutes by TryGetScheduleTime.
    /// </summary>
    private static readonly Regex TimePattern = new(
        @"^\s*(?<hour>\d{1,2})(?::(?<minute>\d{1,2}))?\s*(?<period>a\.?m\.?|p\.?m\.?)?\s*$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static bool TryNormalize(string value, out string normalized, TimeSpan? preferAfter = null)
    {
        normalized = string.Empty;
        if (!TryGetScheduleTime(value, out TimeSpan time, preferAfter))
        {
            return false;
        }

        normalized = Format(time);
        return true;
    }

    public static bool TryGetScheduleTime(string value, out TimeSpan time, TimeSpan? preferAfter = null)
    {
        time = default;
        Match match = TimePattern.Match(value ?? string.Empty);
        if (!match.Success
            || !int.TryParse(match.Groups["hour"].Value, out int hour)
            || !int.TryParse(string.IsNullOrWhiteSpace(match.Groups["minute"].Value) ? "0" : match.Groups["minute"].Value, out int minute)
            || minute is < 0 or > 59)
        {
            return false;
        }

        // Dots are removed and case is folded, so "p.m." and "Pm" both become "PM".
        string period = match.Groups["period"].Value.Replace(".", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        List<TimeSpan> candidates = (string.IsNullOrWhiteSpace(period)
                ? GetAutomaticCandidates(hour, minute)
                : GetPeriodCandidate(hour, minute, period))
            .Where(candidate => candidate >= ScheduleStart && candidate <= ScheduleEnd)
            .OrderBy(candidate => candidate)
            .ToList();
        if (candidates.Count == 0)
        {
            return false;
        }

        // 6:40 PM means 6:40 PM. Automatic 6:40 maps to 6:40 AM first and 6:40 PM in requested order.
        time = preferAfter.HasValue
            ? candidates.FirstOrDefault(candidate => candidate > preferAfter.Value)
            : candidates[0];
        // Every candidate is at least 6:00, so a zero result only means none came after
        // preferAfter, and the earliest is used instead: with preferAfter 19:00, "6" gives 6:00
        // and 18:00, neither later, so 6:00 AM.
        if (time == default(TimeSpan) && preferAfter.HasValue)
        {
            time = candidates[0];
        }

        return true;
    }

    public static string Format(TimeSpan time)
    {
        // Adding the time to a date lets "tt" print AM or PM, so 19:00 becomes "7:00 PM".
        DateTime date = DateTime.Today;
        date = date.Add(time);
        return date.ToString("h:mm tt", CultureInfo.InvariantCulture);
    }

    private static IEnumerable<TimeSpan> GetAutomaticCandidates(int hour, int minute)
    {
        // Hours 13 to 23 are read as 24-hour times with a single reading, while hour 0 and hours
        // above 23 yield nothing.
        if (hour is >= 13 and <= 23)
        {
            yield return new TimeSpan(hour, minute, 0);
            yield break;
        }

        if (hour is < 1 or > 12)
        {
            yield break;
        }

        // Hours 1 to 11 give a morning and an afternoon reading, so 7 gives 7:00 and 19:00, while
        // 12 gives noon twice.
        yield return new TimeSpan(hour == 12 ? 12 : hour, minute, 0);
        yield return new TimeSpan(hour == 12 ? 12 : hour + 12, minute, 0);
    }

    private static IEnumerable<TimeSpan> GetPeriodCandidate(int hour, int minute, string period)
    {
        if (hour is < 1 or > 12)
        {
            yield break;
        }

        // 12 AM maps to hour 0, which the 6:00 lower bound then filters out, while 12 PM stays at
        // noon.
        int normalizedHour = period == "PM"
            ? (hour == 12 ? 12 : hour + 12)
            : (hour == 12 ? 0 : hour);
        yield return new TimeSpan(normalizedHour, minute, 0);
    }
}
