using System.Text.Json.Serialization;

namespace CyreDor.Application.Services;

/// <summary>
/// Reply of the licence admin backend. Every action answers with the same envelope; the lists a
/// given action does not fill stay empty, never null.
/// </summary>
public sealed class LicenseAdminResponse
{
    [JsonPropertyName("success")]
    public bool IsSuccess { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("licenses")]
    public List<ActivationLicenseRow> Licenses { get; set; } = new();

    [JsonPropertyName("user_accounts")]
    public List<OnlineUserAccountRow> UserAccounts { get; set; } = new();

    [JsonPropertyName("user_account")]
    public OnlineUserAccountRow? UserAccount { get; set; }

    [JsonPropertyName("payment_submissions")]
    public List<PaymentSubmissionRow> PaymentSubmissions { get; set; } = new();

    [JsonPropertyName("support_payments")]
    public List<PayMongoSupportPaymentRow> SupportPayments { get; set; } = new();

    [JsonPropertyName("user_messages")]
    public List<OnlineUserMessageRow> UserMessages { get; set; } = new();

    [JsonPropertyName("user_message")]
    public OnlineUserMessageRow? UserMessage { get; set; }

    [JsonPropertyName("reseller_payout_requests")]
    public List<ResellerPayoutRequestRow> ResellerPayoutRequests { get; set; } = new();

    [JsonPropertyName("reseller_payout_request")]
    public ResellerPayoutRequestRow? ResellerPayoutRequest { get; set; }

    [JsonPropertyName("email_sent")]
    public bool EmailSent { get; set; }

    /// <summary>
    /// Text the admin can copy and send by hand when the activation e-mail was not sent.
    /// </summary>
    [JsonPropertyName("resend_text")]
    public string ResendText { get; set; } = string.Empty;

    public static LicenseAdminResponse Fail(string message)
        => new() { IsSuccess = false, Message = message };
}

/// <summary>
/// Licence admin configuration as read from activation-config.json; only both parts together make
/// the dashboards usable.
/// </summary>
public sealed record LicenseAdminStatus(bool HasEndpoint, bool HasUsableAdminKey, string AdminEndpointUrl)
{
    public bool IsConfigured => HasEndpoint && HasUsableAdminKey;
}
