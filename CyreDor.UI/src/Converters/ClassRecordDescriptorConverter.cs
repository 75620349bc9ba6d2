using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Converters;

/// <summary>
/// Gives a class record row's descriptor from the row's component slots (values[0..31], in slot
/// order) and the learner's additional grade (values[32]). The initial grade is the sum of the
/// weighted scores (slots 12, 25 and 31) and needs the TE score (slot 28), as the class record's
/// own calculation does; it is transmuted, the additional grade added, and described by the rules
/// of the class record on screen. No grade, or no class record on screen, shows nothing.
/// </summary>
public class ClassRecordDescriptorConverter : System.Windows.Data.IMultiValueConverter
{
    private static readonly int[] WeightedScoreIndices = [12, 25, 31];

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        return TryResolveTransmutedGrade(values, out var viewModel, out var transmutedGrade)
            ? viewModel.ResolveClassRecordDescriptor(transmutedGrade)
            : string.Empty;
    }

    /// <summary>
    /// The row's transmuted term grade with its additional grade, by the rules of the class record
    /// on screen (also shown by AverageThreeComponentsConverter). False when there is no grade or
    /// no class record on screen.
    /// </summary>
    internal static bool TryResolveTransmutedGrade(object[] values, [NotNullWhen(true)] out MainViewModel? viewModel, out double? transmutedGrade)
    {
        viewModel = null;
        transmutedGrade = null;
        if (values.Length <= 28 || !TryConvertToDouble(values[28], out _))
            return false;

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

        // The screen's MainViewModel holds the descriptor and transmutation rules the teacher set.
        if (!hasScore
            || System.Windows.Application.Current?.MainWindow?.DataContext is not ShellViewModel { CurrentView: MainViewModel shown })
            return false;

        var initialGrade = Math.Round(total, 2, MidpointRounding.AwayFromZero);
        viewModel = shown;
        transmutedGrade = shown.ResolveClassRecordTransmutedGrade(initialGrade, values.Length > 32 && TryConvertToDouble(values[32], out var additionalGrade) ? additionalGrade : null);
        return true;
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
        return double.TryParse(text, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result)
               || double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out result);
    }
}
