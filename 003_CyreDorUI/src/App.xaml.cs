using System.Windows;
using System.Windows.Media;

namespace CyreDor.UI;

public partial class App : System.Windows.Application
{
    public static FontFamily InterFontFamily { get; } =
        new(new Uri("pack://application:,,,/CyreDor.UI;component/"), "./Assets/Fonts/#Inter");

    public static string CurrentThemeMode { get; set; } = "Light Mode";
}
