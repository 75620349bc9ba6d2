// Test-only stand-in for WPF's colours and brushes: "#RGB", "#RRGGBB", "#AARRGGBB" and colour
// names, as WPF reads them.
using System.ComponentModel;
using System.Globalization;

namespace System.Windows.Media;

/// <summary>
/// The struct has mutable channel properties, and the default value has all four channels set to
/// zero.
/// </summary>
public struct Color
{
    public byte A { get; set; }
    public byte R { get; set; }
    public byte G { get; set; }
    public byte B { get; set; }

    public static Color FromArgb(byte a, byte r, byte g, byte b) => new() { A = a, R = r, G = g, B = b };

    public static Color FromRgb(byte r, byte g, byte b) => FromArgb(255, r, g, b);

    /// <summary>
    /// The text is upper-case hex in alpha-red-green-blue order, so Teal gives "#FF008080".
    /// </summary>
    public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
}

public static class Colors
{
    public static Color Black => Color.FromRgb(0, 0, 0);
}

public abstract class Brush : Freezable;

/// <summary>
/// The colour is fixed when the brush is constructed. ToString returns the colour's "#AARRGGBB"
/// text.
/// </summary>
public sealed class SolidColorBrush(Color color) : Brush
{
    public Color Color { get; } = color;

    public override string ToString() => Color.ToString();
}

public static class Brushes
{
    /// <summary>
    /// Each getter builds a new brush on every access.
    /// </summary>
    public static SolidColorBrush Teal => new(Color.FromRgb(0, 128, 128));
    public static SolidColorBrush Transparent => new(Color.FromArgb(0, 255, 255, 255));
    public static SolidColorBrush White => new(Color.FromRgb(255, 255, 255));
}

public sealed class ColorConverter : TypeConverter
{
    /// <summary>
    /// Text without a leading '#' is looked up among System.Drawing's known colour names, and
    /// unknown names throw FormatException. For hex text, 3 or 4 digits are doubled one by one
    /// ("#F0A" becomes "FF00AA"). Six digits get an opaque "FF" alpha prefix. The resulting 32-bit
    /// value is then split from the top byte down into A, R, G and B, so "#80FF0000" gives A=128,
    /// R=255, G=0, B=0.
    /// </summary>
    public static new object ConvertFromString(string value)
    {
        var text = value.Trim();
        if (!text.StartsWith('#'))
        {
            var named = System.Drawing.Color.FromName(text);
            return named.IsKnownColor ? Color.FromArgb(named.A, named.R, named.G, named.B) : throw new FormatException($"Token is not valid: {value}");
        }

        var hex = text[1..];
        if (hex.Length is 3 or 4)
        {
            hex = string.Concat(hex.Select(digit => $"{digit}{digit}"));
        }

        var argb = uint.Parse(hex.Length == 6 ? "FF" + hex : hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

public sealed class BrushConverter : TypeConverter
{
    /// <summary>
    /// Only strings are converted here, through ColorConverter into a solid brush. Any other input
    /// goes to the base TypeConverter.
    /// </summary>
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
        value is string text ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(text)) : base.ConvertFrom(context, culture, value);
}
