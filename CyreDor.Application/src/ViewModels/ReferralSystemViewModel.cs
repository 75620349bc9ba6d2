/*
 * Shows the user's referral credits, referral code and share text, and lets them spend credits to
 * unlock Premium Account. State is read from OnlineActivationService at construction and again in
 * RefreshReferralCreditsAsync. TryUnlockPremiumAccountAsync checks locally first, then redeems
 * through the same service and copies back the balance it returns. Generated observable properties
 * raise their own change events, but computed getters such as ReferralCode have to be re-announced
 * by hand after a refresh.
 */
using System.Security.Cryptography;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public partial class ReferralSystemViewModel : ObservableObject
{
    /// <summary>
    /// Credits per install. Both ReferralStatus and the share script use this constant, so changing
    /// it updates both texts.
    /// </summary>
    private const int CreditsPerSuccessfulInstall = 10;
    /// <summary>
    /// This is the threshold checked in TryUnlockPremiumAccountAsync and the amount sent for
    /// redemption. HighestToolCreditsRequired and PremiumAccountCredits both return it too.
    /// </summary>
    private const int PremiumAccountCreditsRequired = 300;

    [ObservableProperty]
    private int referralCredits;

    /// <summary>
    /// Setting IsPremiumAccountUnlocked re-announces the three status members derived from it, and
    /// the partial hook at the end of the class raises the same three again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PremiumAccountStatusText), nameof(PremiumAccountButtonText), nameof(CanUnlockPremiumAccount))]
    private bool isPremiumAccountUnlocked;

    public string PageTitle => "Refer a Friend";

    public string PageSubtitle => "Share CyreDor with other teachers and earn referral credits for Premium Account access.";

    [ObservableProperty]
    private string referralStatus = $"Each successful registration from your referral earns {CreditsPerSuccessfulInstall} credits. You also earn 20 credits when that referred user upgrades to Premium Account.";

    public ReferralSystemViewModel()
    {
        // If the snapshot holds zero or less, ReferralCredits stays at its default of 0.
        ReferralCreditSnapshot referralCreditSnapshot = OnlineActivationService.GetReferralCreditSnapshot();
        if (referralCreditSnapshot.ReferralCredits > 0)
        {
            ReferralCredits = referralCreditSnapshot.ReferralCredits;
        }

        IsPremiumAccountUnlocked = OnlineActivationService.IsActivated;
    }

    public string ReferralCode
    {
        get
        {
            // The snapshot is read on each get, so the code follows the latest one. A stored code
            // is normalised, e.g. ' ab12cd34 ' becomes 'AB12CD34'. A blank code falls back to a
            // locally derived hash.
            ReferralCreditSnapshot referralCreditSnapshot = OnlineActivationService.GetReferralCreditSnapshot();
            return !string.IsNullOrWhiteSpace(referralCreditSnapshot.ReferralCode)
                ? referralCreditSnapshot.ReferralCode.Trim().ToUpperInvariant()
                : BuildReferralCode();
        }
    }

    public string ReferralLink => $"https://referrals.example/?ref={ReferralCode}";

    public string ReferralShareScript => string.Join(
        Environment.NewLine,
        "Hello Teacher!",
        string.Empty,
        "Teachers already carry a heavy workload, and CyreDor is designed to make daily tasks faster and easier. It is user-friendly, adaptable to annual DepEd updates, and packed with powerful tools for class ranking, attendance, records, printing, and classroom automation.",
        string.Empty,
        "**Limited-Time Offer: Only ₱299 for Lifetime Access!**",
        string.Empty,
        $"Install and register CyreDor using my referral link: [{ReferralLink}]. I will receive **{CreditsPerSuccessfulInstall} referral credits** after your successful registration, plus **20 more credits** if you upgrade to Premium Account.",
        string.Empty,
        "Thank you!");

    public int CreditsPerInstall => CreditsPerSuccessfulInstall;

    public int HighestToolCreditsRequired => PremiumAccountCreditsRequired;

    public int PremiumAccountCredits => PremiumAccountCreditsRequired;

    public string PremiumAccountStatusText => IsPremiumAccountUnlocked
        ? "Unlocked"
        : $"{PremiumAccountCreditsRequired} credits";

    public string PremiumAccountButtonText => IsPremiumAccountUnlocked
        ? "Unlocked"
        : $"Use {PremiumAccountCreditsRequired} Credits";

    public bool CanUnlockPremiumAccount => !IsPremiumAccountUnlocked;

    public async Task RefreshReferralCreditsAsync()
    {
        ReferralCreditSnapshot referralCreditSnapshot = await OnlineActivationService.RefreshReferralCreditSnapshotAsync();
        ReferralCredits = referralCreditSnapshot.ReferralCredits;
        IsPremiumAccountUnlocked = OnlineActivationService.IsActivated;
        // ReferralCode and the two members built from it are plain getters, so their change events
        // are raised here explicitly.
        OnPropertyChanged(nameof(ReferralCode));
        OnPropertyChanged(nameof(ReferralLink));
        OnPropertyChanged(nameof(ReferralShareScript));
    }

    public async Task<(bool Unlocked, string Message)> TryUnlockPremiumAccountAsync()
    {
        // Checks run cheapest first. An unlocked account returns success without a service call. A
        // short balance, e.g. 250 of 300, fails locally and reports the current count in the
        // message.
        if (IsPremiumAccountUnlocked)
        {
            return (true, "Premium Account is already unlocked.");
        }

        if (ReferralCredits < PremiumAccountCreditsRequired)
        {
            return (false, $"You need {PremiumAccountCreditsRequired} credits to unlock Premium Account. Current credits: {ReferralCredits}.");
        }

        ReferralCreditSpendResult spendResult = await OnlineActivationService.RedeemReferralCreditsForPremiumAsync(PremiumAccountCreditsRequired).ConfigureAwait(false);
        if (!spendResult.IsSuccessful)
        {
            return (false, spendResult.Message);
        }

        // Takes the balance reported by the service instead of subtracting locally, and re-reads
        // activation so the status members update.
        ReferralCredits = spendResult.CurrentCredits;
        IsPremiumAccountUnlocked = OnlineActivationService.IsActivated;
        ReferralStatus = $"Premium Account was unlocked using {PremiumAccountCreditsRequired} credits.";
        return (true, $"Premium Account was unlocked using {PremiumAccountCreditsRequired} referral credits.");
    }

    private static string BuildReferralCode()
    {
        // Falls back to the machine name when no user is signed in or the username is blank.
        // Trimming and upper-casing first makes ' teacher1 ' and 'TEACHER1' hash the same. The
        // code is the first 8 upper-case hex characters, i.e. the first 4 bytes of the SHA-256
        // digest.
        LoginUserAccountSummary? currentUser = LoginSecurityService.CurrentUser;
        string username = string.IsNullOrWhiteSpace(currentUser?.Username) ? Environment.MachineName : currentUser.Username;
        byte[] hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(username.Trim().ToUpperInvariant()));
        return Convert.ToHexString(hashBytes)[..8];
    }

    partial void OnIsPremiumAccountUnlockedChanged(bool value)
    {
        OnPropertyChanged(nameof(PremiumAccountStatusText));
        OnPropertyChanged(nameof(PremiumAccountButtonText));
        OnPropertyChanged(nameof(CanUnlockPremiumAccount));
    }
}
