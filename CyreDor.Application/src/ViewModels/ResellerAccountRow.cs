/*
 * Holds one reseller's account figures and turns them into display text: a full name that falls
 * back to the username, dash placeholders for blank values, peso amounts from centavo values, a
 * local registration time, and an Active or Pending status. Each derived property is recomputed
 * from the settable fields on every read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public sealed class ResellerAccountRow
{
    public string Id { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string MiddleInitial { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string ReferralCode { get; set; } = string.Empty;
    public int ReferralCredits { get; set; }
    public int TotalInstalls { get; set; }
    public int PremiumAccounts { get; set; }
    public int FreeAccounts { get; set; }
    public decimal CommissionAmountCentavos { get; set; }
    public decimal PremiumPriceCentavos { get; set; }
    public DateTime? RegisteredAt { get; set; }
    public bool HasAcceptedRegistration { get; set; }
    public string FullName
    {
        get
        {
            // A typed period is stripped, so that "J." and "J" both become " J.".
            var middleInitial = string.IsNullOrWhiteSpace(MiddleInitial)
                ? string.Empty
                : $" {MiddleInitial.Trim().TrimEnd('.')}.";
            // The replace removes the double space from the leading space of the initial, so "Ana
            // J. Cruz" becomes "Ana J. Cruz".
            var combined = $"{FirstName} {middleInitial} {LastName}".Replace("  ", " ").Trim();
            return string.IsNullOrWhiteSpace(combined) ? UsernameText : combined;
        }
    }

    public string UsernameText => string.IsNullOrWhiteSpace(Username) ? "-" : Username.Trim();
    public string ReferralCodeText => string.IsNullOrWhiteSpace(ReferralCode) ? "-" : ReferralCode.Trim().ToUpperInvariant();
    public string ReferralLink => ReferralCodeText == "-"
        ? "-"
        : "https://referrals.example/?ref=" + ReferralCodeText;
    public decimal TotalCommissionCentavos => CommissionAmountCentavos;
    public string CommissionText => FormatPeso(TotalCommissionCentavos);
    public string PremiumPriceText => FormatPeso(PremiumPriceCentavos);
    public string RegisteredText => RegisteredAt?.ToLocalTime().ToString("MMM d, yyyy h:mm tt") ?? "-";
    public string StatusText => HasAcceptedRegistration ? "Active" : "Pending";

    /// <summary>
    /// Negative amounts show as zero, and 12345 centavos shows as "PHP 123.45", with separators
    /// from the current culture.
    /// </summary>
    private static string FormatPeso(decimal centavos)
        => $"PHP {Math.Max(0m, centavos) / 100m:N2}";
}
