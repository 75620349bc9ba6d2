/*
 * Builds an immutable card model for one adviser entry: text fields are stored as given, and a
 * single accent color string becomes four frozen brushes. These are the accent itself, a darker
 * button shade, a lighter open-button shade and a much darker text shade. Availability is not
 * stored but asked of an optional delegate on every read, so the premium badge can change without
 * rebuilding the card. Refresh raises change notifications so bindings re-read those computed
 * values.
 */
using System.Windows.Media;
using CyreDor.Core;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;

namespace CyreDor.Application.ViewModels;

public sealed class AdvisersHubCardViewModel : ObservableObject
{
    /// <summary>
    /// Invoked on each read of IsAvailable; when it is null the card counts as available, so even a
    /// premium-only card then shows no badge.
    /// </summary>
    private readonly Func<bool>? isAvailableProvider;
    public AdvisersHubCardViewModel(
        string title,
        string description,
        string iconText,
        string accentBrush,
        string buttonText,
        IRelayCommand openCommand,
        string tag,
        bool showPremiumBadge = false,
        Func<bool>? premiumOnlyRequirement = null,
        string imagePath = "")
    {
        Title = title;
        Description = description;
        IconText = iconText;
        IconImagePath = imagePath;

        // All four brushes come from the same string; when it does not yield a brush or color,
        // each brush falls back to its own fixed color rather than one shared default.
        AccentBrush = CreateBrush(accentBrush);
        ButtonBrush = CreateDarkerBrush(accentBrush);
        OpenButtonBrush = CreateLighterBrush(accentBrush);
        OpenButtonTextBrush = CreateDarkerTextBrush(accentBrush);
        // Invariant upper-casing gives the same result regardless of the current culture.
        ButtonText = buttonText.ToUpperInvariant();
        OpenCommand = openCommand;
        Tag = tag;
        IsPremiumOnly = showPremiumBadge;

        this.isAvailableProvider = premiumOnlyRequirement;
    }
    public string Title { get; }

    public string Description { get; }

    public string IconText { get; }

    public string IconImagePath { get; }

    public bool HasIconImage => !string.IsNullOrWhiteSpace(IconImagePath);

    public Brush AccentBrush { get; }

    public Brush ButtonBrush { get; }

    public Brush OpenButtonBrush { get; }

    public Brush OpenButtonTextBrush { get; }

    public string ButtonText { get; }

    public string Tag { get; }

    public bool IsPremiumOnly { get; }

    public bool IsAvailable => isAvailableProvider?.Invoke() ?? true;

    /// <summary>
    /// The badge shows only when the card is premium-only and the delegate currently reports it
    /// unavailable; a card that is not premium-only never shows it.
    /// </summary>
    public bool ShowPremiumBadge => IsPremiumOnly && !IsAvailable;

    public string BadgeText => IsPremiumOnly ? "PREMIUM" : "FREE";

    public IRelayCommand OpenCommand { get; }

    /// <summary>
    /// Call this after whatever the delegate reads has changed; the getters already recompute on
    /// each read, and these notifications are what make bound views fetch the new values.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(IsAvailable));
        OnPropertyChanged(nameof(ShowPremiumBadge));
        OnPropertyChanged(nameof(BadgeText));
    }

    private static Brush CreateBrush(string accentBrush)
    {
        if (new BrushConverter().ConvertFromString(accentBrush) is Brush brush)
        {
            // Freezing makes the brush unmodifiable, so WPF need not track changes on it.
            brush.Freeze();
            return brush;
        }

        return Brushes.Teal;
    }

    private static Brush CreateDarkerBrush(string accentBrush)
    {
        if (ColorConverter.ConvertFromString(accentBrush) is Color color)
        {
            var darker = Color.FromArgb(
                color.A,
                Darken(color.R),
                Darken(color.G),
                Darken(color.B));

            var brush = new SolidColorBrush(darker);
            brush.Freeze();

            return brush;
        }

        var fallback = new SolidColorBrush(Color.FromRgb(13, 63, 70));
        fallback.Freeze();

        return fallback;
    }

    private static Brush CreateLighterBrush(string accentBrush)
    {
        if (ColorConverter.ConvertFromString(accentBrush) is Color color)
        {
            var lighter = Color.FromArgb(
                color.A,
                Lighten(color.R),
                Lighten(color.G),
                Lighten(color.B));

            var brush = new SolidColorBrush(lighter);
            brush.Freeze();

            return brush;
        }

        var fallback = new SolidColorBrush(Color.FromRgb(61, 159, 169));
        fallback.Freeze();

        return fallback;
    }

    private static Brush CreateDarkerTextBrush(string accentBrush)
    {
        if (ColorConverter.ConvertFromString(accentBrush) is Color color)
        {
            var strongText = Color.FromArgb(
                color.A,
                DarkenForText(color.R),
                DarkenForText(color.G),
                DarkenForText(color.B));

            var brush = new SolidColorBrush(strongText);
            brush.Freeze();

            return brush;
        }

        var fallback = new SolidColorBrush(Color.FromRgb(7, 43, 48));
        fallback.Freeze();

        return fallback;
    }

    /// <summary>
    /// Scales a channel to 72 percent, e.g. 200 becomes 144; 0 stays 0.
    /// </summary>
    private static byte Darken(byte colorChannel)
    {
        return (byte)Math.Max(0, Math.Round(colorChannel * 0.72));
    }

    private static byte Lighten(byte colorChannel)
    {
        // Moves the channel 28 percent of the way toward 255, e.g. 100 + 155 × 0.28 = 143.4, which
        // rounds to 143; 255 stays 255.
        return (byte)Math.Min(255, Math.Round(colorChannel + ((255 - colorChannel) * 0.28)));
    }
    private static byte DarkenForText(byte colorChannel)
    {
        // Scales to 42 percent, well below the button shade, so text stays readable on the lighter
        // button, e.g. 200 becomes 84.
        return (byte)Math.Max(0, Math.Round(colorChannel * 0.42));
    }
}
