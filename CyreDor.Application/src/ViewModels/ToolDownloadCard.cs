/*
 * Holds the display data for one downloadable tool card. Text, links and credit cost are set once
 * in the constructor. Four generated observable properties (status text, button text and the
 * locked and unlocked flags) can change later and notify bindings. Computed properties derive
 * button labels and which actions apply.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public partial class ToolDownloadCard : ObservableObject
{
    public ToolDownloadCard(
        string title,
        string description,
        string statusText,
        string initials,
        string accentColor,
        string downloadUrl,
        string paymentUrl,
        int creditsRequired,
        string paymentAmountText,
        bool isCreditLocked,
        bool showQrOnDownload = false,
        string installWebsiteUrl = "")
    {
        Title = title;
        Description = description;
        StatusText = statusText;
        // A card that starts credit-locked shows "Locked"; later changes to IsLocked leave this
        // text as it is.
        ButtonText = isCreditLocked ? "Locked" : "Download";
        Initials = initials;
        AccentColor = accentColor;
        DownloadUrl = downloadUrl;
        PaymentUrl = paymentUrl;
        CreditsRequired = creditsRequired;
        PaymentAmountText = paymentAmountText;
        IsCreditLocked = isCreditLocked;
        // IsLocked and IsUnlocked start as opposites but are separate fields, so code that changes
        // one must set the other.
        IsLocked = isCreditLocked;
        IsUnlocked = !isCreditLocked;
        ShowQrOnDownload = showQrOnDownload;
        InstallWebsiteUrl = installWebsiteUrl;
    }

    public string Title { get; }

    public string Description { get; }

    public string Initials { get; }

    public string AccentColor { get; }

    public string DownloadUrl { get; }

    public string PaymentUrl { get; }

    public int CreditsRequired { get; }

    public string PaymentAmountText { get; }

    public bool IsCreditLocked { get; }

    public bool ShowQrOnDownload { get; }

    public string InstallWebsiteUrl { get; }

    public bool HasDownloadUrl => !string.IsNullOrWhiteSpace(DownloadUrl);

    /// <summary>
    /// An unlocked card with an empty or whitespace URL gives false.
    /// </summary>
    public bool IsPrimaryActionEnabled => !IsLocked && HasDownloadUrl;

    /// <summary>
    /// Depends on the amount text, not on PaymentUrl.
    /// </summary>
    public bool HasPaymentOption => !string.IsNullOrWhiteSpace(PaymentAmountText);

    public string PaymentButtonText => HasPaymentOption ? "Buy" : string.Empty;

    public string CreditButtonText => $"Use {CreditsRequired} Credits";

    public string LockedStatusText => $"{CreditsRequired} credits";

    [ObservableProperty]
    private string statusText;

    [ObservableProperty]
    private string buttonText;

    [ObservableProperty]
    private bool isLocked;

    [ObservableProperty]
    private bool isUnlocked;

    /// <summary>
    /// IsPrimaryActionEnabled is computed, so without this notification bindings would keep its old
    /// value after a lock change.
    /// </summary>
    partial void OnIsLockedChanged(bool value)
        => OnPropertyChanged(nameof(IsPrimaryActionEnabled));
}
