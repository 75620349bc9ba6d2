/*
 * Immutable outcome of loading a reseller's referral data: a success flag, referral rows, and
 * commission amounts held in centavos, with computed counts and display text. Callers build it
 * through Success, which clamps every numeric input to zero or more, trims and upper-cases the
 * referral code and fills in a blank message, or through Fail, which returns an empty report. The
 * text properties go through FormatCentavos, which divides by 100 and writes two decimals after a
 * "PHP" prefix.
 */
namespace CyreDor.Application.Services;

public sealed record ResellerReferralReport(
    bool IsSuccess,
    string ReferralCode,
    int ReferralCredits,
    decimal PremiumPriceCentavos,
    decimal CommissionPerPremiumCentavos,
    decimal TotalCommissionCentavos,
    decimal WithdrawableCommissionCentavos,
    decimal PendingCommissionCentavos,
    decimal RequestedCommissionCentavos,
    decimal PaidCommissionCentavos,
    DateTime? NextPayoutAvailableAtUtc,
    int PayoutDelayDays,
    IReadOnlyList<ResellerReferralRow> Referrals,
    string Message)
{
    public int TotalInstalls => Referrals.Count;
    /// <summary>
    /// This is recounted over the whole list each time the property is read.
    /// </summary>
    public int PremiumAccounts => Referrals.Count(row => row.IsPremiumAccount);
    /// <summary>
    /// For example, 5 rows with 2 premium give 3 free accounts.
    /// </summary>
    public int FreeAccounts => Math.Max(0, TotalInstalls - PremiumAccounts);
    public string PremiumPriceText => FormatCentavos("PHP", PremiumPriceCentavos);
    public string CommissionPerPremiumText => FormatCentavos("PHP", CommissionPerPremiumCentavos);
    public string TotalCommissionText => FormatCentavos("PHP", TotalCommissionCentavos);
    public string WithdrawableCommissionText => FormatCentavos("PHP", WithdrawableCommissionCentavos);
    public string PendingCommissionText => FormatCentavos("PHP", PendingCommissionCentavos);
    public string RequestedCommissionText => FormatCentavos("PHP", RequestedCommissionCentavos);
    public string PaidCommissionText => FormatCentavos("PHP", PaidCommissionCentavos);
    /// <summary>
    /// This converts to the machine's local time zone and shows "-" when no payout time is set.
    /// </summary>
    public string NextPayoutAvailableText => NextPayoutAvailableAtUtc?.ToLocalTime()
        .ToString("dddd, MMM d, yyyy h:mm tt")
        ?? "-";

    public static ResellerReferralReport Success(
        string referralCode,
        int referralCredits,
        decimal premiumPriceCentavos,
        decimal commissionPerPremiumCentavos,
        decimal totalCommissionCentavos,
        decimal withdrawableCommissionCentavos,
        decimal pendingCommissionCentavos,
        decimal requestedCommissionCentavos,
        decimal paidCommissionCentavos,
        DateTime? nextPayoutAvailableAtUtc,
        int payoutDelayDays,
        IReadOnlyList<ResellerReferralRow> referrals,
        string message)
    {
        // The referral list is stored as given, while " ab12 " becomes "AB12" and a negative
        // amount such as -500 becomes 0.
        return new ResellerReferralReport(
            true,
            (referralCode ?? string.Empty).Trim().ToUpperInvariant(),
            Math.Max(0, referralCredits),
            Math.Max(0m, premiumPriceCentavos),
            Math.Max(0m, commissionPerPremiumCentavos),
            Math.Max(0m, totalCommissionCentavos),
            Math.Max(0m, withdrawableCommissionCentavos),
            Math.Max(0m, pendingCommissionCentavos),
            Math.Max(0m, requestedCommissionCentavos),
            Math.Max(0m, paidCommissionCentavos),
            nextPayoutAvailableAtUtc,
            Math.Max(0, payoutDelayDays),
            referrals,
            string.IsNullOrWhiteSpace(message) ? "Reseller referrals loaded." : message);
    }

    public static ResellerReferralReport Fail(string message)
    {
        // Fail still carries a price of 49900 and a commission of 10000 centavos (PHP 499.00 and
        // PHP 100.00) and a 7-day delay, and unlike Success it keeps a blank message as passed.
        return new ResellerReferralReport(
            false,
            string.Empty,
            0,
            49900m,
            10000m,
            0m,
            0m,
            0m,
            0m,
            0m,
            null,
            7,
            Array.Empty<ResellerReferralRow>(),
            message);
    }

    private static string FormatCentavos(string currency, decimal centavos)
    {
        var normalizedCurrency = string.IsNullOrWhiteSpace(currency)
            ? "PHP"
            : currency.Trim().ToUpperInvariant();
        // For example, 123456 centavos becomes 1234.56, shown as "PHP 1,234.56" under a culture
        // that groups with commas.
        var amount = centavos / 100m;
        return $"{normalizedCurrency} {amount:N2}";
    }
}
