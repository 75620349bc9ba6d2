/*
 * Holds the full, fixed list of adviser cards and exposes a filtered collection for binding,
 * rebuilt whenever the search text changes. The grid or list layout flag is switched only through
 * the two generated commands, and IsListLayout is notified with it because it is derived.
 * RefreshCards forwards to every card, including those hidden by the filter.
 */
using System.Collections.ObjectModel;
using CyreDor.Core;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public sealed partial class AdvisersHubViewModel : ObservableObject
{
    /// <summary>
    /// Master list, copied once in the constructor; Cards is always rebuilt from it, so filtering
    /// never loses cards.
    /// </summary>
    private readonly List<AdvisersHubCardViewModel> allCards;

    private bool isGridLayout = true;

    public string PageTitle => "Advisers Hub";

    public ObservableCollection<AdvisersHubCardViewModel> Cards { get; }

    private string searchText = string.Empty;
    public string SearchText
    {
        get => searchText;
        set
        {
            // SetProperty returns false when the value is unchanged, so setting the same text
            // again does not rebuild the collection.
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
                OnPropertyChanged(nameof(IsListLayout));
            }
        }
    }

    public bool IsListLayout => !IsGridLayout;

    public AdvisersHubViewModel(IEnumerable<AdvisersHubCardViewModel> cards)
    {
        allCards = new List<AdvisersHubCardViewModel>(cards);
        Cards = new ObservableCollection<AdvisersHubCardViewModel>(allCards);
    }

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
        foreach (var card in allCards)
        {
            card.Refresh();
        }
    }

    private void ApplySearchFilter()
    {
        // Clearing and re-adding in master order keeps the filtered cards in their original order.
        Cards.Clear();

        foreach (var card in allCards)
        {
            if (MatchesSearch(card))
            {
                Cards.Add(card);
            }
        }
    }

    private bool MatchesSearch(AdvisersHubCardViewModel card)
    {
        // Empty or whitespace-only text shows every card.
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            return true;
        }

        var search = SearchText.Trim();

        // Matching is a trimmed, case-insensitive substring test over four fields; including
        // BadgeText lets a search filter by tier, e.g. "prem" matches every premium-only card.
        return Contains(card.Title, search)
            || Contains(card.Description, search)
            || Contains(card.Tag, search)
            || Contains(card.BadgeText, search);
    }

    private static bool Contains(string value, string search)
    {
        return value.Contains(search, StringComparison.OrdinalIgnoreCase);
    }
}
