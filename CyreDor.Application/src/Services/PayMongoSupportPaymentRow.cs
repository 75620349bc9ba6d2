/*
 * Holds one support payment read from JSON, with raw fields bound by their JSON names and
 * read-only text properties for display. Each text property trims its source value and turns a
 * blank value into a fallback label. The amount is kept in centavos and shown in whole currency
 * units, and the timestamp is converted to local time.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyreDor.Core;

namespace CyreDor.Application.Services;

public sealed class PayMongoSupportPaymentRow
{
    [JsonPropertyName("payment_id")]
    public string PaymentId { get; set; } = string.Empty;

    [JsonPropertyName("supporter_name")]
    public string SupporterName { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Stored in centavos, so AmountText divides by 100: 15050 shows as "PHP 150.50" when Currency
    /// is blank, using the current culture's separators.
    /// </summary>
    [JsonPropertyName("amount")]
    public decimal AmountCentavos { get; set; }

    [JsonPropertyName("currency")]
    public string Currency { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("payment_method")]
    public string PaymentMethod { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("reference_number")]
    public string ReferenceNumber { get; set; } = string.Empty;

    [JsonPropertyName("paid_at")]
    public DateTime? PaidAt { get; set; }

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; set; }

    public string SupporterText => string.IsNullOrWhiteSpace(SupporterName) ? "PayMongo Supporter" : SupporterName.Trim();

    public string ContactText => string.IsNullOrWhiteSpace(Email) ? "-" : Email.Trim();

    public string AmountText => $"{CurrencyText} {AmountCentavos / 100m:N2}";

    public string CurrencyText => string.IsNullOrWhiteSpace(Currency) ? "PHP" : Currency.Trim().ToUpperInvariant();

    public string StatusText => string.IsNullOrWhiteSpace(Status) ? "-" : Status.Trim();

    public string PaymentMethodText => string.IsNullOrWhiteSpace(PaymentMethod) ? "PayMongo" : PaymentMethod.Trim();

    public string DescriptionText => string.IsNullOrWhiteSpace(Description) ? "CyreDor Support" : Description.Trim();

    /// <summary>
    /// Falls back to the trimmed payment id, and to "-" when both are blank.
    /// </summary>
    public string ReferenceText => string.IsNullOrWhiteSpace(ReferenceNumber) ? PaymentIdText : ReferenceNumber.Trim();

    public string PaymentIdText => string.IsNullOrWhiteSpace(PaymentId) ? "-" : PaymentId.Trim();

    /// <summary>
    /// Uses PaidAt when present, otherwise CreatedAt. ToLocalTime treats a value of Unspecified
    /// kind as UTC before converting it.
    /// </summary>
    public string PaidAtText => (PaidAt ?? CreatedAt)?.ToLocalTime().ToString("MMM d, yyyy h:mm tt") ?? "-";
}
