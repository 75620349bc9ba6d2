using System.Globalization;

namespace CyreDor.UI.Converters;

/// <summary>
/// Gives a class record row's term grade from the row's component slots (values[0..31], in slot
/// order): the weighted scores of the three components (slots 12, 25 and 31) are added, blanks
/// skipped, and the total is shown rounded half away from zero to a whole grade, so WS values of
/// 28.4, 39.35 and 17.9 show as "86". No component score at all shows nothing.
/// </summary>
public class AverageThreeComponentsConverter : System.Windows.Data.IMultiValueConverter
{
    private static readonly int[] WeightedScoreIndices = [12, 25, 31];

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var hasScore = false;
        double total = 0;
        foreach (var index in WeightedScoreIndices)
        {
            if (index < values.Length && TryConvertToDouble(values[index], out var score))
            {
                hasScore = true;
                total += score;
            }
        }

        if (!hasScore)
            return string.Empty;

        return Math.Round(Math.Clamp(total, 0, 100), 0, MidpointRounding.AwayFromZero).ToString("0", culture);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    private static bool TryConvertToDouble(object? value, out double result)
    {
        result = 0;
        if (value is null || value == System.Windows.DependencyProperty.UnsetValue)
            return false;
        if (value is double number)
        {
            result = number;
            return true;
        }

        var text = value.ToString();
        return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out result)
               || double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out result);
    }
}
