/*
 * Holds one reseller payout request read from JSON, joined with the reseller's profile and
 * PayMongo transfer fields. It derives display text and the flags that decide whether a PayMongo
 * payout may be sent. Blank strings map to fallback labels, centavo amounts are clamped at zero
 * and shown in whole units, and timestamps are converted to local time. The flags build on one
 * another: HasPayoutAccountNumber and HasPayMongoTransfer feed CanSubmitPayMongoPayout, and
 * IsRejectedOrFailedPayMongoPayout drives both that flag and PayMongoActionText.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyreDor.Core;

namespace CyreDor.Application.Services;

public sealed class ResellerPayoutRequestRow
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("reseller_account_id")]
    public string ResellerAccountId { get; set; } = string.Empty;

    [JsonPropertyName("referral_code")]
    public string ReferralCode { get; set; } = string.Empty;

    [JsonPropertyName("currency")]
    public string Currency { get; set; } = string.Empty;

    [JsonPropertyName("covered_referral_ids")]
    public List<string> CoveredReferralIds { get; set; } = new();

    [JsonPropertyName("amount_centavos")]
    public decimal AmountCentavos { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("payout_method")]
    public string PayoutMethod { get; set; } = string.Empty;

    [JsonPropertyName("payout_account_name")]
    public string PayoutAccountName { get; set; } = string.Empty;

    [JsonPropertyName("payout_account_number")]
    public string PayoutAccountNumber { get; set; } = string.Empty;

    [JsonPropertyName("requested_at")]
    public DateTime? RequestedAt { get; set; }

    [JsonPropertyName("processed_at")]
    public DateTime? ProcessedAt { get; set; }

    [JsonPropertyName("note")]
    public string Note { get; set; } = string.Empty;

    [JsonPropertyName("paymongo_livemode")]
    public bool? PayMongoLivemode { get; set; }

    [JsonPropertyName("paymongo_batch_transfer_id")]
    public string PayMongoBatchTransferId { get; set; } = string.Empty;

    [JsonPropertyName("paymongo_transfer_id")]
    public string PayMongoTransferId { get; set; } = string.Empty;

    [JsonPropertyName("paymongo_transfer_status")]
    public string PayMongoTransferStatus { get; set; } = string.Empty;

    [JsonPropertyName("paymongo_fee_centavos")]
    public decimal? PayMongoFeeCentavos { get; set; }

    [JsonPropertyName("paymongo_reference_number")]
    public string PayMongoReferenceNumber { get; set; } = string.Empty;

    [JsonPropertyName("paymongo_provider")]
    public string PayMongoProvider { get; set; } = string.Empty;

    [JsonPropertyName("paymongo_provider_reference_number")]
    public string PayMongoProviderReferenceNumber { get; set; } = string.Empty;

    [JsonPropertyName("paymongo_submitted_at")]
    public DateTime? PayMongoSubmittedAt { get; set; }

    [JsonPropertyName("paymongo_error")]
    public string PayMongoError { get; set; } = string.Empty;

    [JsonPropertyName("reseller_first_name")]
    public string ResellerFirstName { get; set; } = string.Empty;

    [JsonPropertyName("reseller_last_name")]
    public string ResellerLastName { get; set; } = string.Empty;

    [JsonPropertyName("reseller_middle_initial")]
    public string ResellerMiddleInitial { get; set; } = string.Empty;

    [JsonPropertyName("reseller_username")]
    public string ResellerUsername { get; set; } = string.Empty;

    [JsonPropertyName("reseller_email")]
    public string ResellerEmail { get; set; } = string.Empty;

    [JsonPropertyName("reseller_referral_code")]
    public string ResellerReferralCode { get; set; } = string.Empty;

    public string FullName
    {
        get
        {
            // Builds " X." from the middle initial, dropping trailing periods first so "b." and
            // "b" both become " b."; the letter's case is left as given.
            var middle = string.IsNullOrWhiteSpace(ResellerMiddleInitial)
                ? string.Empty
                : " " + ResellerMiddleInitial.Trim().TrimEnd('.') + ".";
            // The template puts a space on each side of middle, so "Ana", " b.", "Cruz" yields
            // "Ana  b. Cruz", and Replace collapses it to "Ana b. Cruz". With no middle initial,
            // "Ana  Cruz" becomes "Ana Cruz".
            var combined = $"{ResellerFirstName} {middle} {ResellerLastName}".Replace("  ", " ").Trim();
            // When every name part is blank, the string trims to empty and the username, or "-",
            // is shown instead.
            return string.IsNullOrWhiteSpace(combined) ? UsernameText : combined;
        }
    }

    public string UsernameText => string.IsNullOrWhiteSpace(ResellerUsername) ? "-" : ResellerUsername.Trim();
    public string ContactText => string.IsNullOrWhiteSpace(ResellerEmail) ? "-" : ResellerEmail.Trim();
    public string ReferralCodeText
    {
        get
        {
            // Prefers the referral code from the reseller's profile over the one stored on the
            // request, then upper-cases whichever one is used.
            var value = string.IsNullOrWhiteSpace(ResellerReferralCode) ? ReferralCode : ResellerReferralCode;
            return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim().ToUpperInvariant();
        }
    }
    public string CurrencyText => string.IsNullOrWhiteSpace(Currency) ? "PHP" : Currency.Trim().ToUpperInvariant();
    /// <summary>
    /// Negative amounts display as zero. For example, -500 centavos shows "PHP 0.00", and 125000
    /// shows "PHP 1,250.00" under a culture that groups digits with commas.
    /// </summary>
    public string AmountText => $"{CurrencyText} {Math.Max(0m, AmountCentavos) / 100m:N2}";
    /// <summary>
    /// Known statuses are matched case-insensitively and shown title-cased. Any other non-blank
    /// status is shown trimmed but otherwise as stored.
    /// </summary>
    public string StatusText => (Status ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "pending" => "Pending",
        "processing" => "Processing",
        "paid" => "Paid",
        "rejected" => "Rejected",
        "cancelled" => "Cancelled",
        _ => string.IsNullOrWhiteSpace(Status) ? "-" : Status.Trim(),
    };
    public string RequestedText => RequestedAt?.ToLocalTime().ToString("MMM d, yyyy h:mm tt") ?? "-";
    public string ProcessedText => ProcessedAt?.ToLocalTime().ToString("MMM d, yyyy h:mm tt") ?? "-";
    /// <summary>
    /// A blank payout method counts as GCash, which also lets such rows pass the GCash check in
    /// CanSubmitPayMongoPayout.
    /// </summary>
    public string PayoutMethodText => string.IsNullOrWhiteSpace(PayoutMethod) ? "GCash" : PayoutMethod.Trim();
    public string PayoutAccountNameText => string.IsNullOrWhiteSpace(PayoutAccountName) ? "-" : PayoutAccountName.Trim();
    public string PayoutAccountNumberText => string.IsNullOrWhiteSpace(PayoutAccountNumber) ? "-" : PayoutAccountNumber.Trim();
    public string CoveredReferralCountText => CoveredReferralIds.Count <= 0
        ? "-"
        : CoveredReferralIds.Count.ToString();
    public string NoteText => string.IsNullOrWhiteSpace(Note) ? "-" : Note.Trim();
    public bool HasPayoutAccountNumber => !string.IsNullOrWhiteSpace(PayoutAccountNumber);
    public bool HasPayMongoTransfer => !string.IsNullOrWhiteSpace(PayMongoTransferId);
    public bool IsRejectedOrFailedPayMongoPayout
    {
        get
        {
            var statusText = (Status ?? string.Empty).Trim().ToLowerInvariant();
            var paymongoStatus = (PayMongoTransferStatus ?? string.Empty).Trim().ToLowerInvariant();
            // A paid or cancelled request never counts as failed, even if the PayMongo transfer
            // status says failed. Both spellings of cancelled are accepted.
            if (statusText is "paid" or "cancelled" or "canceled")
            {
                return false;
            }

            // Otherwise the request counts as failed when its own status is rejected or failed, or
            // when the PayMongo transfer reported failed.
            return statusText is "rejected" or "failed" || paymongoStatus == "failed";
        }
    }
    /// <summary>
    /// Requires a positive PHP amount, the GCash method, and both an account name and an account
    /// number. Because &amp;&amp; binds tighter than ||, it then also needs one of two cases: a
    /// pending request with no transfer id yet, or one that IsRejectedOrFailedPayMongoPayout marks
    /// as failed, which allows a resend even when a transfer id exists.
    /// </summary>
    public bool CanSubmitPayMongoPayout =>
        AmountCentavos > 0
        && string.Equals(CurrencyText, "PHP", StringComparison.OrdinalIgnoreCase)
        && string.Equals(PayoutMethodText, "GCash", StringComparison.OrdinalIgnoreCase)
        && !string.IsNullOrWhiteSpace(PayoutAccountName)
        && HasPayoutAccountNumber
        && (
            !HasPayMongoTransfer
            && string.Equals((Status ?? string.Empty).Trim(), "pending", StringComparison.OrdinalIgnoreCase)
            || IsRejectedOrFailedPayMongoPayout);
    /// <summary>
    /// "Resend" matches the failed branch of CanSubmitPayMongoPayout. Every other row is labelled
    /// "Pay", whether or not it can be submitted.
    /// </summary>
    public string PayMongoActionText => IsRejectedOrFailedPayMongoPayout ? "Resend" : "Pay";
    public bool CanRefreshPayMongoStatus => HasPayMongoTransfer;
    /// <summary>
    /// An unrecognised or blank transfer status reads "Submitted" when a transfer id exists and "-"
    /// when none does.
    /// </summary>
    public string PayMongoStatusText => (PayMongoTransferStatus ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "pending" => "Pending",
        "succeeded" => "Succeeded",
        "failed" => "Failed",
        _ => HasPayMongoTransfer ? "Submitted" : "-",
    };
    public string PayMongoReferenceText => string.IsNullOrWhiteSpace(PayMongoReferenceNumber) ? "-" : PayMongoReferenceNumber.Trim();
    public string PayMongoTransferIdText => string.IsNullOrWhiteSpace(PayMongoTransferId) ? "-" : PayMongoTransferId.Trim();
    public string PayMongoProviderText => string.IsNullOrWhiteSpace(PayMongoProvider) ? "-" : PayMongoProvider.Trim().ToUpperInvariant();
    public string PayMongoProviderReferenceText => string.IsNullOrWhiteSpace(PayMongoProviderReferenceNumber) ? "-" : PayMongoProviderReferenceNumber.Trim();
    public string PayMongoSubmittedText => PayMongoSubmittedAt?.ToLocalTime().ToString("MMM d, yyyy h:mm tt") ?? "-";
    /// <summary>
    /// A null fee shows "-", while a negative fee is clamped to zero like the main amount.
    /// </summary>
    public string PayMongoFeeText => PayMongoFeeCentavos.HasValue
        ? $"{CurrencyText} {Math.Max(0m, PayMongoFeeCentavos.Value) / 100m:N2}"
        : "-";
    /// <summary>
    /// A missing livemode value shows "-" rather than defaulting to either mode.
    /// </summary>
    public string PayMongoModeText => PayMongoLivemode switch
    {
        true => "Live",
        false => "Test",
        _ => "-",
    };
    public string PayMongoErrorText => string.IsNullOrWhiteSpace(PayMongoError) ? "-" : PayMongoError.Trim();
}
