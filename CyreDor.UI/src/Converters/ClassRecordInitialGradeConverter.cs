/*
 * Formats a grade for a multi-binding: the first bound value must read as a number, and the result
 * is the sum of the remaining numeric values. That sum is rounded to two places and shown in the
 * binding culture, or an empty string is returned when nothing can be summed.
 */
using System.Globalization;

namespace CyreDor.UI.Converters;

public class ClassRecordInitialGradeConverter : System.Windows.Data.IMultiValueConverter
{
    public object Convert(object[] values, System.Type targetType,
        object parameter, CultureInfo culture)
    {
        if (values.Length == 0 || !TryConvertToDouble(values[0], out var existingGrade))
            return string.Empty;

        bool hasScore = false;
        double total = 0;

        // Values that are null, unset or unparsable are skipped rather than counted as zero; for
        // example 10.5, null and "20.25" total 30.75.
        for (int i = 1; i < values.Length; i++)
        {
            if (TryConvertToDouble(values[i], out var componentScore))
            {
                hasScore = true;
                total += componentScore;
            }
        }

        if (!hasScore)
            return string.Empty;

        existingGrade = Math.Round(total, 2, MidpointRounding.AwayFromZero);
        return existingGrade.ToString("0.00", culture);
    }

    public object[] ConvertBack(object value, System.Type[] targetTypes,
        object parameter, CultureInfo culture)
    {
        throw new System.NotSupportedException();
    }

    /// <summary>
    /// Invariant parsing runs first with thousands separators disallowed, so "1,5" falls through to
    /// the current culture, where a comma-decimal culture reads it as 1.5.
    /// </summary>
    private static bool TryConvertToDouble(object? value, out double result)
    {
        result = 0;

        if (value == null || value == System.Windows.DependencyProperty.UnsetValue)
            return false;

        if (value is double d)
        {
            result = d;
            return true;
        }

        return double.TryParse(
                   value.ToString(),
                   NumberStyles.Any & ~NumberStyles.AllowThousands,
                   CultureInfo.InvariantCulture,
                   out result)
               || double.TryParse(
                   value.ToString(),
                   NumberStyles.Any,
                   CultureInfo.CurrentCulture,
                   out result);
    }
}
