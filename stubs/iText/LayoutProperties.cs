// Stands in for iText 7's layout properties and borders (iText.Layout.Properties,
// iText.Layout.Borders, not served here).
using iText.Kernel.Colors;

namespace iText.Layout.Properties
{
    public enum TextAlignment
    {
        LEFT,
        CENTER,
        RIGHT,
        JUSTIFIED,
    }

    public enum VerticalAlignment
    {
        TOP,
        MIDDLE,
        BOTTOM,
    }

    public enum HorizontalAlignment
    {
        LEFT,
        CENTER,
        RIGHT,
    }

    public enum AreaBreakType
    {
        NEXT_PAGE,
    }

    /// <summary>A width: here only percentages, which tables share out across their width.</summary>
    public class UnitValue
    {
        private UnitValue(float value) => Value = value;

        internal float Value { get; }

        /// <summary>Column widths in proportion to the given numbers: [1, 3] gives 25 % and 75 %.</summary>
        public static UnitValue[] CreatePercentArray(float[] columnWidths)
        {
            var sum = columnWidths.Sum();
            return columnWidths.Select(width => new UnitValue(sum > 0 ? width * 100f / sum : 0)).ToArray();
        }
    }
}

namespace iText.Layout.Borders
{
    public abstract class Border
    {
        /// <summary>Draws nothing: set on a cell, it takes away the default cell border.</summary>
        public static readonly Border NO_BORDER = new NoBorder();

        protected Border(Color color, float width)
        {
            Color = color;
            Width = width;
        }

        internal Color Color { get; }
        internal float Width { get; }

        private sealed class NoBorder() : Border(ColorConstants.BLACK, 0);
    }

    public class SolidBorder : Border
    {
        public SolidBorder(Color color, float width)
            : base(color, width)
        {
        }
    }
}
