/*
 * Static helpers for a group picker over a ClassPointSystemStore. They validate group colors and
 * pick a readable text shade, build default names, and read the saved names and colors for one
 * class and term. They also derive a history key and list the groups still eligible to be picked.
 * Group names pass through NormalizeGroupNames, and class and term lookup goes through
 * FindClassStore and NormalizeTermKey, so case, padding and unknown terms are treated alike
 * everywhere. The only static data is the read-only palette.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyreDor.Application.Services;

public static class PresentationGroupPickerService
{
    public const int MinimumGroupCount = 1;
    public const int MaximumGroupCount = 50;

    public static string GetDefaultGroupColor(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // The palette cycles: with 11 entries, index 12 gives entry 1, "#C13C55".
        return DefaultGroupColors[index % DefaultGroupColors.Length];
    }

    public static bool TryNormalizeColorHex(string? value, out string colorHex)
    {
        colorHex = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        // A nine-character ARGB value is accepted only with a fully opaque "#FF" prefix, which is
        // dropped, so "#ff237ab5" becomes "#237AB5". Any other alpha keeps length 9 and is
        // rejected below.
        if (text.Length == 9 && text.StartsWith("#FF", StringComparison.OrdinalIgnoreCase))
        {
            text = "#" + text[3..];
        }

        if (text.Length != 7 || text[0] != '#' ||
            !text[1..].All(Uri.IsHexDigit))
        {
            return false;
        }

        colorHex = text.ToUpperInvariant();
        return true;
    }

    public static bool ShouldUseDarkText(string colorHex)
    {
        if (!TryNormalizeColorHex(colorHex, out var normalized))
        {
            return false;
        }

        // The sRGB transfer curve turns each 0–255 channel into linear light before weighting.
        static double Linearize(byte channel)
        {
            var value = channel / 255d;
            return value <= 0.04045
                ? value / 12.92
                : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        var red = Linearize(Convert.ToByte(normalized[1..3], 16));
        var green = Linearize(Convert.ToByte(normalized[3..5], 16));
        var blue = Linearize(Convert.ToByte(normalized[5..7], 16));
        var luminance = 0.2126 * red + 0.7152 * green + 0.0722 * blue;

        // The threshold, about 0.179, is where contrast against black equals contrast against
        // white: (L+0.05)/0.05 = 1.05/(L+0.05). Invalid input falls through to false, meaning
        // light text.
        return luminance > Math.Sqrt(0.0525) - 0.05;
    }

    public static IReadOnlyList<string> BuildGroupNames(int groupCount)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(groupCount, MinimumGroupCount);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(groupCount, MaximumGroupCount);

        // Produces "Group 1" through "Group N" within the 1–50 bounds checked above.
        return Enumerable.Range(1, groupCount).Select(index => $"Group {index}").ToList();
    }

    public static IReadOnlyList<string> GetSavedGroupNames(
        ClassPointSystemStore store,
        string className,
        string termKey)
    {
        var classStore = FindClassStore(store, className, termKey);
        // A missing class or null group list yields an empty name list.
        return NormalizeGroupNames(classStore?.Groups?.Select(group => group.GroupName) ?? []);
    }

    public static IReadOnlyDictionary<string, string> GetSavedGroupColors(
        ClassPointSystemStore store,
        string className,
        string termKey)
    {
        var colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var classStore = FindClassStore(store, className, termKey);
        if (classStore?.Groups is null)
        {
            return colors;
        }

        foreach (var savedGroup in classStore.Groups)
        {
            if (savedGroup is null)
            {
                continue;
            }

            var name = savedGroup.GroupName?.Trim();
            // Only the first entry for a name, in any casing, sets its color.
            if (string.IsNullOrWhiteSpace(name) || colors.ContainsKey(name))
            {
                continue;
            }

            // The fallback uses colors.Count, the position among accepted names, so skipped or
            // duplicate entries do not shift later defaults.
            colors[name] = TryNormalizeColorHex(savedGroup.ColorHex, out var color)
                ? color
                : GetDefaultGroupColor(colors.Count);
        }

        return colors;
    }

    public static string GetHistoryKey(
        string className,
        string termKey,
        IEnumerable<string> groupNames)
    {
        // Names are uppercased and ordinally sorted so casing and order do not change the key. The
        // JSON array is then hashed with SHA-256. The class name is trimmed but keeps its case.
        var normalizedNames = NormalizeGroupNames(groupNames)
            .Select(name => name.ToUpperInvariant())
            .Order(StringComparer.Ordinal)
            .ToArray();
        var namesJson = JsonSerializer.Serialize(normalizedNames);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(namesJson)));
        return $"group-picker:saved:{NormalizeTermKey(termKey)}:{hash}:{className.Trim()}";
    }

    public static IReadOnlyList<string> GetCandidates(
        IEnumerable<string> groupNames,
        IEnumerable<string> selectedGroups,
        bool allowRepeat)
    {
        var names = NormalizeGroupNames(groupNames);
        if (allowRepeat)
        {
            return names;
        }

        // Selections are trimmed and matched case-insensitively, so " group 2" removes "Group 2".
        var selected = NormalizeGroupNames(selectedGroups)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return names.Where(group => !selected.Contains(group)).ToList();
    }

    private static IReadOnlyList<string> NormalizeGroupNames(IEnumerable<string> names)
    {
        // Distinct keeps the first spelling met for each case-insensitive name.
        return names
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static ClassPointClassStore? FindClassStore(
        ClassPointSystemStore store,
        string className,
        string termKey)
    {
        // Class names are compared trimmed and case-insensitively. The first matching entry wins.
        return store.Classes.FirstOrDefault(entry =>
            string.Equals(entry.ClassName?.Trim(), className.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                NormalizeTermKey(entry.TermKey),
                NormalizeTermKey(termKey),
                StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizeTermKey(string? termKey)
    {
        string[] terms = ["Term 1", "Term 2", "Term 3"];
        // Null, blank or unrecognized terms map to "Term 1": "term 2 " becomes "Term 2", but "Term
        // 4" becomes "Term 1".
        return terms.FirstOrDefault(term =>
            string.Equals(term, termKey?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? terms[0];
    }

    private static readonly string[] DefaultGroupColors =
    [
        "#237AB5",
        "#C13C55",
        "#258462",
        "#8854B0",
        "#B76A24",
        "#168A95",
        "#AD407D",
        "#596BB8",
        "#708529",
        "#9F5145",
        "#FFDF00"
    ];
}
