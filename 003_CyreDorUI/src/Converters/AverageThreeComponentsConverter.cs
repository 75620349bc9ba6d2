using System.Globalization;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Converters;

/// <summary>
/// Gives a class record row's term grade from the row's component slots (values[0..31], in slot
/// order): the initial grade is the sum of the weighted scores of the three components (slots 12,
/// 25 and 31), blanks skipped, and needs the TE score (slot 28), as the class record's own
/// calculation does; it is shown transmuted by the rules of the class record on screen, as the
/// descriptor beside it and the exports are. No grade, or no class record on screen, shows nothing.
/// </summary>
public class AverageThreeComponentsConverter : System.Windows.Data.IMultiValueConverter
{
    private static readonly int[] WeightedScoreIndices = [12, 25, 31];

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length <= 28 || !TryConvertToDouble(values[28], out _))
            return string.Empty;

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

        if (!hasScore
            || System.Windows.Application.Current?.MainWindow?.DataContext is not ShellViewModel { CurrentView: MainViewModel viewModel })
            return string.Empty;

        var initialGrade = Math.Round(total, 2, MidpointRounding.AwayFromZero);
        return viewModel.ResolveClassRecordTransmutedGrade(initialGrade)?.ToString("0", culture) ?? string.Empty;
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
