/*
 * Backs a portal page of cards that can be filtered by search text and shown as a grid or a list.
 * The page model keeps the full card list unchanged and rebuilds the bound collection from it
 * whenever the search text changes, so cards that were filtered out can come back. Each card
 * builds three frozen brushes from one colour string. Availability is read through an optional
 * delegate on every access, so the page calls RefreshCards to make bindings read it again.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CyreDor.Application.ViewModels;

public sealed partial class TeacherPortalViewModel : ObservableObject
{
    /// <summary>
    /// Master list, fixed at construction, in the caller's order; Cards only ever holds a subset of
    /// it.
    /// </summary>
    private readonly List<TeacherPortalCardViewModel> allCards;
    private bool isGridLayout = true;
    private string searchText = string.Empty;

    public TeacherPortalViewModel(IEnumerable<TeacherPortalCardViewModel> cards)
    {
        // Enumerates the incoming sequence once, so later changes to the caller's sequence do not
        // reach this list.
        allCards = [.. cards];
        Cards = new ObservableCollection<TeacherPortalCardViewModel>(allCards);
    }

    public string PageTitle => "Teacher's Portal";

    public ObservableCollection<TeacherPortalCardViewModel> Cards { get; }

    public string SearchText
    {
        get => searchText;
        set
        {
            // SetProperty returns false for an equal value, so the filter reruns only on an actual
            // change.
            if (SetProperty(ref searchText, value))
            {
                ApplySearchFilter();
            }
        }
    }

    public bool IsGridLayout
    {
        get => isGridLayout;
        private set
        {
            if (SetProperty(ref isGridLayout, value))
            {
                // IsListLayout is computed, so its change notice has to be raised by hand here.
                OnPropertyChanged(nameof(IsListLayout));
            }
        }
    }

    public bool IsListLayout => !IsGridLayout;

    [RelayCommand]
    private void UseGridLayout()
    {
        IsGridLayout = true;
    }

    [RelayCommand]
    private void UseListLayout()
    {
        IsGridLayout = false;
    }

    public void RefreshCards()
    {
        // Covers all cards, including those hidden by the current filter, so they are current when
        // they reappear.
        foreach (var card in allCards)
        {
            card.Refresh();
        }
    }

    private void ApplySearchFilter()
    {
        // Clearing and re-adding keeps the master list's order instead of the order of past
        // searches.
        Cards.Clear();

        foreach (var card in allCards)
        {
            if (MatchesSearch(card))
            {
                Cards.Add(card);
            }
        }
    }

    private bool MatchesSearch(TeacherPortalCardViewModel card)
    {
        // Null, empty or whitespace-only text matches every card, which restores the full list.
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            return true;
        }

        // Trimming lets " quiz " match a title such as "Weekly Quiz".
        var searchValue = SearchText.Trim();
        // Ordinal, case-insensitive substring tests; BadgeText returns Tag, so the last test
        // repeats the Tag test.
        return Contains(card.Title, searchValue)
            || Contains(card.Description, searchValue)
            || Contains(card.Tag, searchValue)
            || Contains(card.BadgeText, searchValue);
    }

    private static bool Contains(string value, string search)
    {
        return value.Contains(search, StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class TeacherPortalCardViewModel : ObservableObject
{
    /// <summary>
    /// When null, IsAvailable is always true.
    /// </summary>
    private readonly Func<bool>? isAvailableProvider;

    public TeacherPortalCardViewModel(
        string title,
        string description,
        string iconText,
        string accentBrush,
        string buttonText,
        IRelayCommand openCommand,
        string tag,
        bool showPremiumBadge = false,
        Func<bool>? premiumOnlyRequirement = null,
        string? imagePath = null,
        Thickness? imagePadding = null)
    {
        Title = title;
        Description = description;
        IconText = iconText;
        AccentBrush = CreateBrush(accentBrush);
        // Both variants fall back to fixed colours when the string does not convert to a Color.
        ButtonBrush = CreateDarkerBrush(accentBrush);
        OpenButtonBrush = CreateLighterBrush(accentBrush);
        ButtonText = buttonText.ToUpperInvariant();
        OpenCommand = openCommand;
        Tag = tag;
        IsPremiumOnly = showPremiumBadge;
        this.isAvailableProvider = premiumOnlyRequirement;
        IconImagePath = imagePath ?? string.Empty;
        IconImageMargin = imagePadding ?? new Thickness(0);
    }

    public string Title { get; }
    public string Description { get; }
    public string IconText { get; }
    public string IconImagePath { get; }
    public Thickness IconImageMargin { get; }
    public bool HasIconImage => !string.IsNullOrWhiteSpace(IconImagePath);
    public Brush AccentBrush { get; }
    public Brush ButtonBrush { get; }
    public Brush OpenButtonBrush { get; }
    public string ButtonText { get; }
    public string Tag { get; }
    public bool IsPremiumOnly { get; }
    /// <summary>
    /// Not cached: a binding sees a new value only after Refresh raises its notice.
    /// </summary>
    public bool IsAvailable => isAvailableProvider?.Invoke() ?? true;
    /// <summary>
    /// The badge shows only for premium cards that the provider reports as unavailable.
    /// </summary>
    public bool ShowPremiumBadge => IsPremiumOnly && !IsAvailable;
    public string BadgeText => Tag;
    public IRelayCommand OpenCommand { get; }

    /// <summary>
    /// Raises notices for the computed members so bindings read them again.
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
            // Freezing makes the brush immutable, so it can be shared.
            brush.Freeze();
            return brush;
        }

        // Used when the conversion result is not a Brush.
        return Brushes.Teal;
    }

    private static Brush CreateDarkerBrush(string accentBrush)
    {
        if (ColorConverter.ConvertFromString(accentBrush) is Color color)
        {
            var darkerBrush = new SolidColorBrush(
                Color.FromArgb(
                    color.A,
                    Darken(color.R),
                    Darken(color.G),
                    Darken(color.B)));
            darkerBrush.Freeze();
            return darkerBrush;
        }

        var fallbackBrush = new SolidColorBrush(Color.FromRgb(13, 63, 70));
        fallbackBrush.Freeze();
        return fallbackBrush;
    }

    private static Brush CreateLighterBrush(string accentBrush)
    {
        if (ColorConverter.ConvertFromString(accentBrush) is Color color)
        {
            var lighterBrush = new SolidColorBrush(
                Color.FromArgb(
                    color.A,
                    Lighten(color.R),
                    Lighten(color.G),
                    Lighten(color.B)));
            lighterBrush.Freeze();
            return lighterBrush;
        }

        var fallbackBrush = new SolidColorBrush(Color.FromRgb(61, 159, 169));
        fallbackBrush.Freeze();
        return fallbackBrush;
    }

    private static byte Darken(byte colorChannel)
    {
        // Scales the channel to 72%, with rounding: 200 becomes 144 and 255 becomes 184 (183.6
        // rounded).
        return (byte)Math.Max(0, Math.Round(colorChannel * 0.72));
    }

    private static byte Lighten(byte colorChannel)
    {
        // Moves the channel 28% of the way toward 255: 100 becomes 143 (100 + 155 × 0.28 = 143.4),
        // and 255 stays 255.
        return (byte)Math.Min(255, Math.Round(colorChannel + ((255 - colorChannel) * 0.28)));
    }
}
