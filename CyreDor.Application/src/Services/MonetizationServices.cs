/*
 * Declares the data shapes used around monetization: a result for spending referral credits, the
 * payment-account and endpoint settings for activation and premium payments, and a JSON payload
 * and its response for submitting payment proof. Factory methods build success and failure results
 * with fixed defaults.
 */
namespace CyreDor.Application.Services;

public sealed record ReferralCreditSpendResult(bool IsSuccessful, int CurrentCredits, string Message)
{
    /// <summary>
    /// Negative credit counts are clamped, so -3 becomes 0 and 5 stays 5.
    /// </summary>
    public static ReferralCreditSpendResult Success(int currentCredits, string message)
        => new(true, Math.Max(0, currentCredits), message);

    /// <summary>
    /// Failure always reports zero credits, whatever the caller's real balance is.
    /// </summary>
    public static ReferralCreditSpendResult Fail(string message)
        => new(false, 0, message);
}

/// <summary>
/// Holds GCash and PayMaya account names, numbers and QR image paths next to the proof and premium
/// endpoint URLs; nothing here checks that any value is set.
/// </summary>
public sealed record ActivationPaymentConfig(
    string PaymentProofEndpointUrl,
    string PaymentProofEmail,
    string GCashAccountName,
    string GCashAccountNumber,
    string GCashQrImagePath,
    string PayMayaAccountName,
    string PayMayaAccountNumber,
    string PayMayaQrImagePath,
    string PremiumPaymentUrl,
    string PremiumPaymentVerifyEndpointUrl);

/// <summary>
/// Each property is serialized under the snake_case key in its JsonPropertyName attribute, so
/// renaming a C# property leaves the wire key unchanged.
/// </summary>
public sealed class PaymentProofSubmission
{
    [System.Text.Json.Serialization.JsonPropertyName("first_name")]
    public string FirstName { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("last_name")]
    public string LastName { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("middle_initial")]
    public string MiddleInitial { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("payment_method")]
    public string PaymentMethod { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("proof_method")]
    public string ProofMethod { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("reference_number")]
    public string ReferenceNumber { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("referral_code")]
    public string ReferralCode { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("screenshot_file_name")]
    public string ScreenshotFileName { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("screenshot_mime_type")]
    public string ScreenshotMimeType { get; set; } = string.Empty;

    /// <summary>
    /// The screenshot travels inline as a base64 string, paired with its file name and MIME type.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("screenshot_base64")]
    public string ScreenshotBase64 { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to local time when the object is constructed, not UTC and not the send time.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("submitted_at_local")]
    public DateTime SubmittedAtLocal { get; set; } = DateTime.Now;
}

public sealed class PaymentProofSubmissionResult
{
    /// <summary>
    /// Reads the response's "success" key into IsSuccess.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("success")]
    public bool IsSuccess { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("submission_id")]
    public string SubmissionId { get; set; } = string.Empty;

    /// <summary>
    /// A failure built here leaves SubmissionId as an empty string.
    /// </summary>
    public static PaymentProofSubmissionResult Fail(string message)
        => new() { IsSuccess = false, Message = message };
}
