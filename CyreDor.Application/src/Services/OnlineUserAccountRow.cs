/*
 * Maps one account object from the backend's snake_case JSON onto properties through
 * JsonPropertyName attributes, so System.Text.Json can read and write it by those names. Fields
 * missing from the JSON keep their defaults: empty strings for text, false, zero, or null.
 */
using System;
using System.Text.Json.Serialization;

namespace CyreDor.Application.Services;

/// <summary>
/// One online CyreDor account as listed or returned by the licence admin backend.
/// </summary>
public sealed class OnlineUserAccountRow
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("first_name")]
    public string FirstName { get; set; } = string.Empty;

    [JsonPropertyName("last_name")]
    public string LastName { get; set; } = string.Empty;

    [JsonPropertyName("middle_initial")]
    public string MiddleInitial { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("role")]
    public string Role { get; set; } = string.Empty;

    /// <summary>
    /// An account whose JSON omits is_active reads as inactive, because bool defaults to false.
    /// </summary>
    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; }

    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("password_preview")]
    public string PasswordPreview { get; set; } = string.Empty;

    [JsonPropertyName("pin_preview")]
    public string PinPreview { get; set; } = string.Empty;

    [JsonPropertyName("referral_code")]
    public string ReferralCode { get; set; } = string.Empty;

    /// <summary>
    /// A missing referral_credits field reads as zero credits.
    /// </summary>
    [JsonPropertyName("referral_credits")]
    public int ReferralCredits { get; set; }

    [JsonPropertyName("referred_by_code")]
    public string ReferredByCode { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so an absent or null timestamp stays null rather than becoming DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("referral_credit_awarded_at")]
    public DateTime? ReferralCreditAwardedAt { get; set; }

    /// <summary>
    /// Set once the account accepted the reseller rules; null for accounts that never registered.
    /// </summary>
    [JsonPropertyName("reseller_registered_at")]
    public DateTime? ResellerRegisteredAt { get; set; }

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// Like CreatedAt, this stays null when the backend sends no time.
    /// </summary>
    [JsonPropertyName("updated_at")]
    public DateTime? UpdatedAt { get; set; }
}
