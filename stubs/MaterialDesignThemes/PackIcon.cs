// Stands in for MaterialDesignThemes.Wpf.PackIcon (not served here): draws the Material Design
// icon of Kind, taken from the Material.Icons package, in the control's Foreground.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Material.Icons;

namespace MaterialDesignThemes.Wpf;

/// <summary>The icons that the UI names.</summary>
public enum PackIconKind
{
    ClipboardCheckOutline,
    CogOutline,
    ContentCopy,
    ContentSave,
    CubeOutline,
    DeleteOutline,
    DiceMultiple,
    Eraser,
    FileExportOutline,
    FormatColorFill,
    History,
    Monitor,
    NumericBox,
    Play,
    Plus,
    SortAlphabeticalAscending,
}

/// <summary>
/// This stub supports only the sixteen icons in PackIconKind above, unlike MaterialDesignThemes,
/// whose PackIconKind has thousands of icons.
/// </summary>
public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new FrameworkPropertyMetadata(PackIconKind.Plus, FrameworkPropertyMetadataOptions.AffectsRender,
            (d, _) => ((PackIcon)d).UpdateData()));

    private readonly Path path = new() { Stretch = Stretch.Uniform };

    static PackIcon()
    {
        WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16d));
        HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16d));
    }

    public PackIcon()
    {
        path.SetBinding(Shape.FillProperty, new System.Windows.Data.Binding(nameof(Foreground)) { Source = this });
        AddVisualChild(path);
        AddLogicalChild(path);
        UpdateData();
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => path;

    protected override Size MeasureOverride(Size constraint)
    {
        path.Measure(constraint);
        return new Size(double.IsInfinity(constraint.Width) ? 16 : constraint.Width,
            double.IsInfinity(constraint.Height) ? 16 : constraint.Height);
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        path.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    private void UpdateData()
    {
        var kind = Kind == PackIconKind.NumericBox ? MaterialIconKind.Numeric : Enum.Parse<MaterialIconKind>(Kind.ToString());
        path.Data = Geometry.Parse(MaterialIconDataProvider.GetData(kind));
    }
}
