/*
 * Holds the editable settings of one text field placed on a report card template page: its token,
 * page, position and size, font, color, casing and alignment. The toolkit's source generator turns
 * each annotated field into a property that raises change notifications. The partial change hooks
 * also raise notifications for the derived WPF values (brush, weight, style, alignment, margin),
 * so bindings to those values refresh. Case and alignment names are coerced to one of the declared
 * constants, and Clone copies every setting except selection into a new instance.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public sealed partial class ReportCardDesignerFieldViewModel : ObservableObject
{
    /// <summary>
    /// Casing and alignment are stored as these exact strings, and the normalizers compare them
    /// ordinally, so "all caps" or "center" falls back to Normal or Left.
    /// </summary>
    public const string NormalTextCase = "Normal";
    public const string AllCapsTextCase = "All Caps";
    public const string SentenceCaseTextCase = "Sentence Case";
    public const string LeftTextAlignment = "Left";
    public const string CenterTextAlignment = "Center";
    public const string RightTextAlignment = "Right";

    [ObservableProperty]
    private string tokenKey = "LearnerName";

    [ObservableProperty]
    private string label = "Learner name";

    [ObservableProperty]
    private string displayText = "{Learner Name}";

    [ObservableProperty]
    private int templatePageIndex;

    [ObservableProperty]
    private double x;

    [ObservableProperty]
    private double y;

    [ObservableProperty]
    private double width = 220;

    [ObservableProperty]
    private double height = 40;

    [ObservableProperty]
    private double fontSize = 18;

    [ObservableProperty]
    private string fontFamilyName = "Inter";

    [ObservableProperty]
    private string foregroundHex = "#000000";

    [ObservableProperty]
    private bool isBold = true;

    [ObservableProperty]
    private bool isItalic;

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private string textCase = NormalTextCase;

    [ObservableProperty]
    private string textAlignmentName = LeftTextAlignment;

    /// <summary>
    /// Each read builds a new frozen brush, and a hex value that cannot be parsed yields black
    /// instead of an exception.
    /// </summary>
    public System.Windows.Media.Brush ForegroundBrush => CreateBrushFromHex(ForegroundHex);

    public System.Windows.FontWeight TextWeight => IsBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;

    public System.Windows.FontStyle TextStyle => IsItalic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;

    /// <summary>
    /// True for any token that contains "Comment" in any letter case, such as "TeacherComment" or
    /// "comments".
    /// </summary>
    public bool IsCommentField => TokenKey.Contains("Comment", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The name is normalized again here, so any unknown name renders as Left.
    /// </summary>
    public System.Windows.TextAlignment TextAlignment => NormalizeTextAlignmentName(TextAlignmentName) switch
    {
        CenterTextAlignment => System.Windows.TextAlignment.Center,
        RightTextAlignment => System.Windows.TextAlignment.Right,
        _ => System.Windows.TextAlignment.Left
    };

    /// <summary>
    /// Centered text gets no right margin, while Left and Right keep 14 on the right, and both keep
    /// 6 at the bottom.
    /// </summary>
    public System.Windows.Thickness TextMargin => TextAlignment == System.Windows.TextAlignment.Center
        ? new System.Windows.Thickness(0, 0, 0, 6)
        : new System.Windows.Thickness(0, 0, 14, 6);

    partial void OnTokenKeyChanged(string value)
    {
        OnPropertyChanged(nameof(IsCommentField));
    }

    partial void OnForegroundHexChanged(string value)
    {
        OnPropertyChanged(nameof(ForegroundBrush));
    }

    partial void OnIsBoldChanged(bool value)
    {
        OnPropertyChanged(nameof(TextWeight));
    }

    partial void OnIsItalicChanged(bool value)
    {
        OnPropertyChanged(nameof(TextStyle));
    }

    /// <summary>
    /// Assigning an unknown value such as "Title" sets the property again to "Normal", and that
    /// second pass finds it already normalized, so the recursion stops after one step.
    /// </summary>
    partial void OnTextCaseChanged(string value)
    {
        var normalized = NormalizeTextCase(value);
        if (!string.Equals(value, normalized, System.StringComparison.Ordinal))
        {
            TextCase = normalized;
        }
    }

    /// <summary>
    /// The early return skips the notifications because the reassignment re-enters this hook with
    /// the normalized name and raises them there, once.
    /// </summary>
    partial void OnTextAlignmentNameChanged(string value)
    {
        var normalized = NormalizeTextAlignmentName(value);
        if (!string.Equals(value, normalized, System.StringComparison.Ordinal))
        {
            TextAlignmentName = normalized;
            return;
        }

        OnPropertyChanged(nameof(TextAlignment));
        OnPropertyChanged(nameof(TextMargin));
    }

    /// <summary>
    /// IsSelected is not copied, so the clone starts unselected, and the casing and alignment
    /// values pass through unchanged because they are already normalized.
    /// </summary>
    public ReportCardDesignerFieldViewModel Clone()
    {
        return new ReportCardDesignerFieldViewModel
        {
            TokenKey = TokenKey,
            Label = Label,
            DisplayText = DisplayText,
            TemplatePageIndex = TemplatePageIndex,
            X = X,
            Y = Y,
            Width = Width,
            Height = Height,
            FontSize = FontSize,
            FontFamilyName = FontFamilyName,
            ForegroundHex = ForegroundHex,
            IsBold = IsBold,
            IsItalic = IsItalic,
            TextCase = TextCase,
            TextAlignmentName = TextAlignmentName
        };
    }

    /// <summary>
    /// Only an exact, case-sensitive match is kept, and null, empty or any other text maps to
    /// Normal.
    /// </summary>
    public static string NormalizeTextCase(string? value)
    {
        if (string.Equals(value, AllCapsTextCase, System.StringComparison.Ordinal))
        {
            return AllCapsTextCase;
        }

        if (string.Equals(value, SentenceCaseTextCase, System.StringComparison.Ordinal))
        {
            return SentenceCaseTextCase;
        }

        return NormalTextCase;
    }

    public static string NormalizeTextAlignmentName(string? value)
    {
        if (string.Equals(value, CenterTextAlignment, System.StringComparison.Ordinal))
        {
            return CenterTextAlignment;
        }

        if (string.Equals(value, RightTextAlignment, System.StringComparison.Ordinal))
        {
            return RightTextAlignment;
        }

        return LeftTextAlignment;
    }

    /// <summary>
    /// Input that fails to convert, whether by throwing or by producing something other than a
    /// brush, falls through to a black brush. Freezing makes the returned brush read-only.
    /// </summary>
    public static System.Windows.Media.Brush CreateBrushFromHex(string? value)
    {
        try
        {
            if (new System.Windows.Media.BrushConverter().ConvertFromString(value) is System.Windows.Media.Brush brush)
            {
                brush.Freeze();
                return brush;
            }
        }
        catch
        {
        }

        var black = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
        black.Freeze();
        return black;
    }
}
