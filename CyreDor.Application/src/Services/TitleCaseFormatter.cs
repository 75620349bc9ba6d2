using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CyreDor.Application.Services;

// Formats the school-name fields the user types into a consistent display form:
// Title Case for words, uppercase for SHS track codes (STEM, ABM, ...) and
// region codes (NCR, CAR), and normalised credential casing (MAED -> MAEd).
public static class TitleCaseFormatter
{
    // Known institutional codes that should stay uppercase instead of being title-cased ("Stem" -> "STEM").
    private static readonly HashSet<string> UppercaseTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "STEM", "ABM", "HUMSS", "TVL", "GAS", "ICT",
        "NCR", "BARMM", "CAR", "MAPEH", "ALS", "SHS", "JHS", "SPED", "AP", "ESP",
        "TLE", "MTB", "EPP", "MLE", "PE"
    };

    // Credential spellings normalised to their conventional casing ("MAED" -> "MAEd").
    private static readonly Dictionary<string, string> CredentialTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        ["MEd"]  = "MEd",
        ["MAEd"] = "MAEd",
        ["EdD"]  = "EdD",
        ["PhD"]  = "PhD"
    };

    // Roman numerals (II, III...) stay uppercase too, matched regardless of case ("Grade xi" -> "Grade XI").
    private static readonly HashSet<string> RomanNumerals = new(StringComparer.OrdinalIgnoreCase)
    {
        "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII", "XIII"
    };

    /// <summary>
    /// Null becomes empty; surrounding whitespace is kept.
    /// </summary>
    public static string ToTitleCase(string? value)
    {
        string input = value ?? string.Empty;
        string text = FormatTitleCase(input, trim: false);
        return text;
    }

    public static string ToTitleCaseTrimmed(string? value)
    {
        string? input = value ?? string.Empty;
        string text = FormatTitleCase(input, trim: true);
        return text;
    }

    private static string FormatTitleCase(string value, bool trim)
    {
        string text = trim ? value.Trim() : value;

        if (string.IsNullOrEmpty(text))
            return string.Empty;

        // An untrimmed whitespace-only value is returned unchanged; the trimmed variant returns
        // empty.
        if (string.IsNullOrWhiteSpace(text))
            return trim ? string.Empty : text;

        var builder = new StringBuilder(text.Length);
        var token = new StringBuilder();

        foreach (char c in text)
        {
            // Any other character ends the word, so "santa-rosa" is formatted as "Santa" and
            // "Rosa" with the hyphen kept.
            if (char.IsLetterOrDigit(c) || c == '\'') // Handle apostrophes for names like O'Connor or De'Vonte
                token.Append(c);
            else
            {
                FlushToken(builder, token);
                builder.Append(c);
            }
        }

        // The last word has no trailing separator to flush it.
        FlushToken(builder, token);
        return builder.ToString();
    }

    // Renders a single middle-name letter as a Title Case initial (e.g. "n" -> "N").
    public static string ToInitial(string? value)
    {
        string text = (value ?? string.Empty).Trim().TrimEnd('.');

        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // Only the first character is kept, so "Ma." gives "M".
        return text[..1].ToUpper(CultureInfo.CurrentCulture);
    }

    private static void FlushToken(StringBuilder builder, StringBuilder token)
    {
        if (token.Length == 0)
            return;

        builder.Append(FormatToken(token.ToString()));
        token.Clear();
    }

    private static string FormatToken(string token)
    {
        // Credentials are checked first and return the stored spelling, so "maed" or "MAED" both
        // become "MAEd".
        if (CredentialTokens.TryGetValue(token, out string? credential))
            return credential;

        // Single letters "I", "V" and "X" are in the numeral list, so a lone "v" becomes "V".
        if (UppercaseTokens.Contains(token) || RomanNumerals.Contains(token))
            return token.ToUpper(CultureInfo.CurrentCulture);

        // Numeric grade levels ("7", "10", "11") stay as written; title-casing digits is a no-op anyway.
        if (token.All(char.IsDigit))
            return token;

        // CultureInfo.TextInfo.ToTitleCase() alone misses after punctuation -> ensure per-word capitalisation.
        CultureInfo ci = CultureInfo.CurrentCulture;
        // Lowering first is required because TextInfo.ToTitleCase leaves all-uppercase words
        // unchanged as acronyms, so "SANTOS" would stay "SANTOS" instead of becoming "Santos".
        return ci.TextInfo.ToTitleCase(token.ToLower(ci));
    }
}
