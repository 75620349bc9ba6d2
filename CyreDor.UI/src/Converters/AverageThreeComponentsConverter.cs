using System.Globalization;

namespace CyreDor.UI.Converters;

/// <summary>
/// Gives a class record row's term grade from the row's component slots (values[0..31], in slot
/// order): the initial grade is the sum of the weighted scores of the three components (slots 12,
/// 25 and 31), blanks skipped, and needs the TE score (slot 28), as the class record's own
/// calculation does; it is shown transmuted by the rules of the class record on screen, with the
/// learner's additional grade (values[32]) added, as the descriptor beside it and the exports are.
/// No grade, or no class record on screen, shows nothing.
/// </summary>
public class AverageThreeComponentsConverter : System.Windows.Data.IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        return ClassRecordDescriptorConverter.TryResolveTransmutedGrade(values, out _, out var transmutedGrade)
            ? transmutedGrade?.ToString("0", culture) ?? string.Empty
            : string.Empty;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
