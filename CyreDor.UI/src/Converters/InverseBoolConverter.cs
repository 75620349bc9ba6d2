using System.Globalization;
using System.Windows.Data;

namespace CyreDor.UI.Converters;

/// <summary>
/// Turns true into false and false into true, both ways; a value that is not a bool gives false
/// (so a binding such as IsEnabled="{Binding IsBusy, Converter=...}" is enabled only when IsBusy is false).
/// </summary>
public sealed class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool flag ? !flag : false;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool flag ? !flag : false;
}
