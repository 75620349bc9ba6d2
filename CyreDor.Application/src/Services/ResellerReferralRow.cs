/*
 * Holds one referred account's data as a mutable row, plus read-only text properties that format
 * it for display. Blank strings become "-", codes are trimmed and upper-cased, dates are shown in
 * local time, and centavo amounts are shown as currency with two decimals. The commission status
 * text is picked from the stored status string and two flags in a fixed order of priority.
 */
using System;

namespace CyreDor.Application.Services;

public sealed class ResellerReferralRow
{
    public string Id { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string MiddleInitial { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string ReferralCode { get; set; } = string.Empty;
    public string ReferredByCode { get; set; } = string.Empty;
    public string AccountStatus { get; set; } = string.Empty;
    public DateTime? RegistrationDate { get; set; }
    public bool IsPremiumAccount { get; set; }
    public DateTime? PremiumPaidAt { get; set; }
    public string PremiumPaymentReference { get; set; } = string.Empty;
    /// <summary>
    /// Amounts are stored in centavos, hundredths of the currency unit, and FormatCentavos divides
    /// them by 100 for display.
    /// </summary>
    public decimal PremiumAmountCentavos { get; set; }
    public string PremiumCurrency { get; set; } = "PHP";
    public decimal CommissionAmountCentavos { get; set; }
    public string CommissionCurrency { get; set; } = "PHP";
    public string CommissionStatus { get; set; } = string.Empty;
    public DateTime? CommissionAvailableAt { get; set; }
    public bool IsCommissionAvailable { get; set; }
    public bool IsCommissionRequested { get; set; }
    public decimal WithdrawableCommissionAmountCentavos { get; set; }
    public decimal PendingCommissionAmountCentavos { get; set; }
    public string ContactText => !string.IsNullOrWhiteSpace(Email) ? Email.Trim() : "-";
    public string UsernameText => !string.IsNullOrWhiteSpace(Username) ? Username.Trim() : "-";
    public string ReferralCodeText => !string.IsNullOrWhiteSpace(ReferralCode) ? ReferralCode.Trim().ToUpperInvariant() : "-";
    public string ReferredByText => !string.IsNullOrWhiteSpace(ReferredByCode) ? ReferredByCode.Trim().ToUpperInvariant() : "-";
    /// <summary>
    /// Depends only on IsPremiumAccount; the AccountStatus string is not read here.
    /// </summary>
    public string AccountStatusText => IsPremiumAccount ? "Premium" : "Free";
    /// <summary>
    /// A DateTime whose Kind is Unspecified is treated as UTC by ToLocalTime before conversion.
    /// </summary>
    public string RegistrationDateText => RegistrationDate?.ToLocalTime().ToString("MMM d, yyyy h:mm tt") ?? "-";
    public string PremiumPaidAtText => PremiumPaidAt?.ToLocalTime().ToString("MMM d, yyyy h:mm tt") ?? "-";
    public string PremiumPaymentReferenceText => !string.IsNullOrWhiteSpace(PremiumPaymentReference) ? PremiumPaymentReference.Trim() : "-";
    /// <summary>
    /// A free account shows "-" even when PremiumAmountCentavos holds a value.
    /// </summary>
    public string PremiumAmountText => IsPremiumAccount ? FormatCentavos(PremiumCurrency, PremiumAmountCentavos) : "-";
    public string CommissionText => CommissionAmountCentavos > 0
        ? FormatCentavos(CommissionCurrency, CommissionAmountCentavos)
        : "-";
    public string CommissionAvailableAtText => CommissionAvailableAt?.ToLocalTime().ToString("dddd, MMM d, yyyy h:mm tt") ?? "-";
    public string CommissionStatusText
    {
        get
        {
            // Without a positive commission there is no status at all, whatever CommissionStatus
            // holds.
            if (CommissionAmountCentavos <= 0)
            {
                return "-";
            }

            // Matching ignores case and surrounding spaces, so " Paid " counts as paid; a null
            // status becomes empty and falls through to the flags.
            var normalizedStatus = (CommissionStatus ?? string.Empty).Trim().ToLowerInvariant();
            if (normalizedStatus is "paid")
            {
                return "Paid";
            }

            if (normalizedStatus is "processing")
            {
                return "Processing";
            }

            // The stored statuses paid and processing outrank both flags, and the requested flag
            // outranks the available flag, so a row with both flags set and an unrecognised status
            // shows Requested.
            if (normalizedStatus is "requested" || IsCommissionRequested)
            {
                return "Requested";
            }

            if (normalizedStatus is "available" || IsCommissionAvailable)
            {
                return "Available";
            }

            // Reached by any other status, such as an empty one with neither flag set.
            return "Pending";
        }
    }

    private static string FormatCentavos(string currency, decimal centavos)
    {
        // A blank currency falls back to PHP. For example, 12345 centavos with currency "php"
        // gives "PHP 123.45"; N2 uses the current culture's group and decimal separators.
        var safeCurrency = string.IsNullOrWhiteSpace(currency) ? "PHP" : currency.Trim().ToUpperInvariant();
        return $"{safeCurrency} {(centavos / 100m):N2}";
    }
}
