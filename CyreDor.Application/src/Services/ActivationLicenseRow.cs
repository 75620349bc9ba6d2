using System;
using System.Text.Json.Serialization;

namespace CyreDor.Application.Services;

/// <summary>
/// One licence (activation code) as listed by the licence admin backend. Every "Text" property
/// shows "-" when its value is missing or blank.
/// </summary>
public sealed class ActivationLicenseRow
{
    private const string ReferralLinkBase = "https://referrals.example/?ref=";

    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("activation_code")]
    public string ActivationCode { get; set; } = string.Empty;

    [JsonPropertyName("first_name")]
    public string FirstName { get; set; } = string.Empty;

    [JsonPropertyName("last_name")]
    public string LastName { get; set; } = string.Empty;

    [JsonPropertyName("middle_initial")]
    public string MiddleInitial { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("payment_status")]
    public string PaymentStatus { get; set; } = string.Empty;

    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; }

    [JsonPropertyName("device")]
    public string Device { get; set; } = string.Empty;

    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("referral_code")]
    public string ReferralCode { get; set; } = string.Empty;

    [JsonPropertyName("referral_credits")]
    public int ReferralCredits { get; set; }

    [JsonPropertyName("successful_referral_installs")]
    public int SuccessfulReferralInstalls { get; set; }

    [JsonPropertyName("referred_by_code")]
    public string ReferredByCode { get; set; } = string.Empty;

    [JsonPropertyName("referral_credit_awarded_at")]
    public DateTime? ReferralCreditAwardedAt { get; set; }

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; set; }

    [JsonPropertyName("activated_at")]
    public DateTime? ActivatedAt { get; set; }

    [JsonPropertyName("last_verified_at")]
    public DateTime? LastVerifiedAt { get; set; }

    [JsonPropertyName("premium_paid_at")]
    public DateTime? PremiumPaidAt { get; set; }

    /// <summary>
    /// An active licence counts as Premium once it is paid: a PayMongo payment time or a paid,
    /// verified or approved payment status.
    /// </summary>
    [JsonIgnore]
    public bool IsPremiumAccount
    {
        get
        {
            if (!IsActive)
            {
                return false;
            }

            var status = (PaymentStatus ?? string.Empty).Trim();
            return PremiumPaidAt.HasValue
                || status.Equals("paid", StringComparison.OrdinalIgnoreCase)
                || status.Equals("verified", StringComparison.OrdinalIgnoreCase)
                || status.Equals("approved", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Same form as the other rows: "Cruz, Ana B.".
    /// </summary>
    public string FullName => (LastName + ", " + FirstName + (string.IsNullOrWhiteSpace(MiddleInitial) ? string.Empty : " " + MiddleInitial.Trim().TrimEnd('.') + ".")).Replace("  ", " ").Trim(' ', ',');
    public string ContactText => !string.IsNullOrWhiteSpace(Email) ? Email.Trim() : "-";
    public string ReferralCodeText => !string.IsNullOrWhiteSpace(ReferralCode) ? ReferralCode.Trim().ToUpperInvariant() : "-";
    public string ReferredByText => !string.IsNullOrWhiteSpace(ReferredByCode) ? ReferredByCode.Trim().ToUpperInvariant() : "-";
    public string ReferralLink => !string.IsNullOrWhiteSpace(ReferralCode) ? ReferralLinkBase + ReferralCode.Trim().ToUpperInvariant() : "-";
    public string ReferralAwardedText => FormatDate(ReferralCreditAwardedAt);
    public string CreatedText => FormatDate(CreatedAt);
    public string LastVerifiedText => FormatDate(LastVerifiedAt);

    /// <summary>
    /// The device name when the server sent one; otherwise whether the code is bound to a device.
    /// </summary>
    public string DeviceStatusText => !string.IsNullOrWhiteSpace(Device)
        ? Device.Trim()
        : !string.IsNullOrWhiteSpace(DeviceId) ? "Activated" : "Unused";

    private static string FormatDate(DateTime? value) => value?.ToLocalTime().ToString("MMM d, yyyy h:mm tt") ?? "-";
}
