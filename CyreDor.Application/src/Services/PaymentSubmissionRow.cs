/*
 * Holds one payment submission read from JSON under snake_case keys, and derives display strings
 * from it. Deserialization fills the raw fields, while IsLicenseCreated is set apart from JSON and
 * changes DeviceText. Each text property trims input and falls back to a placeholder such as "-"
 * when its field is blank. The two private proof checks choose between the reference and
 * screenshot labels.
 */
using System;
using System.Text.Json.Serialization;

namespace CyreDor.Application.Services;

public sealed class PaymentSubmissionRow
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("first_name")]
    public string FirstName { get; set; } = string.Empty;

    [JsonPropertyName("last_name")]
    public string LastName { get; set; } = string.Empty;

    [JsonPropertyName("middle_initial")]
    public string MiddleInitial { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("payment_method")]
    public string PaymentMethod { get; set; } = string.Empty;

    [JsonPropertyName("proof_method")]
    public string ProofMethod { get; set; } = string.Empty;

    [JsonPropertyName("reference_number")]
    public string ReferenceNumber { get; set; } = string.Empty;

    [JsonPropertyName("referral_code")]
    public string ReferralCode { get; set; } = string.Empty;

    [JsonPropertyName("screenshot_file_name")]
    public string ScreenshotFileName { get; set; } = string.Empty;

    [JsonPropertyName("screenshot_mime_type")]
    public string ScreenshotMimeType { get; set; } = string.Empty;

    [JsonPropertyName("screenshot_base64")]
    public string ScreenshotBase64 { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("device")]
    public string Device { get; set; } = string.Empty;

    [JsonPropertyName("submitted_at_local")]
    public DateTime? SubmittedAtLocal { get; set; }

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; set; }

    [JsonPropertyName("reviewed_at")]
    public DateTime? ReviewedAt { get; set; }

    /// <summary>
    /// Excluded from JSON, so callers must set it after deserializing for DeviceText to show
    /// "Unused" instead of "Pending activation".
    /// </summary>
    [JsonIgnore]
    public bool IsLicenseCreated { get; set; }

    /// <summary>
    /// Example: last "Cruz", first "Ana", initial "b." gives "Cruz, Ana b.", since TrimEnd stops a
    /// doubled dot. A blank LastName gives ", Ana", and the final Trim strips the leading comma and
    /// space to leave "Ana".
    /// </summary>
    public string FullName => (LastName + ", " + FirstName + (string.IsNullOrWhiteSpace(MiddleInitial) ? string.Empty : " " + MiddleInitial.Trim().TrimEnd('.') + ".")).Replace("  ", " ").Trim(' ', ',');
    public string ContactText => !string.IsNullOrWhiteSpace(Email) ? Email.Trim() : "-";
    /// <summary>
    /// A typed reference number wins. Otherwise any screenshot sign shows "QR Code Payment".
    /// </summary>
    public string ReferenceText => !string.IsNullOrWhiteSpace(ReferenceNumber)
        ? ReferenceNumber.Trim()
        : UsesScreenshotProof
            ? "QR Code Payment"
            : "-";
    public string DeviceText => !string.IsNullOrWhiteSpace(Device) ? Device.Trim() : IsLicenseCreated ? "Unused" : "Pending activation";
    /// <summary>
    /// Prefers ReviewedAt, then SubmittedAtLocal, then CreatedAt. ToLocalTime treats any value not
    /// marked Local as UTC.
    /// </summary>
    public string LastVerifiedText => (ReviewedAt ?? SubmittedAtLocal ?? CreatedAt)?.ToLocalTime().ToString("MMM d, yyyy h:mm tt") ?? "-";

    /// <summary>
    /// Precedence: file name, then raw image data, then the reference label, then "No screenshot".
    /// </summary>
    public string ScreenshotText => !string.IsNullOrWhiteSpace(ScreenshotFileName)
        ? ScreenshotFileName.Trim()
        : !string.IsNullOrWhiteSpace(ScreenshotBase64)
            ? "Screenshot uploaded"
            : UsesReferenceProof
                ? "Reference No."
                : "No screenshot";

    public bool HasScreenshotProof => !string.IsNullOrWhiteSpace(ScreenshotBase64) || !string.IsNullOrWhiteSpace(ScreenshotFileName);

    /// <summary>
    /// Case-insensitive substring match, and any screenshot data counts even if ProofMethod says
    /// otherwise.
    /// </summary>
    private bool UsesScreenshotProof => (!string.IsNullOrWhiteSpace(ProofMethod) && ProofMethod.Contains("screenshot", StringComparison.OrdinalIgnoreCase))
        || !string.IsNullOrWhiteSpace(ScreenshotFileName) || !string.IsNullOrWhiteSpace(ScreenshotBase64);

    /// <summary>
    /// Any ProofMethod containing "code" also counts as reference proof.
    /// </summary>
    private bool UsesReferenceProof => (!string.IsNullOrWhiteSpace(ProofMethod) && (ProofMethod.Contains("reference", StringComparison.OrdinalIgnoreCase) || ProofMethod.Contains("code", StringComparison.OrdinalIgnoreCase)))
        || !string.IsNullOrWhiteSpace(ReferenceNumber);

    public string ReferralCodeText => !string.IsNullOrWhiteSpace(ReferralCode) ? ReferralCode.Trim().ToUpperInvariant() : "-";

    /// <summary>
    /// Unlike LastVerifiedText, ignores ReviewedAt.
    /// </summary>
    public string SubmittedText => (SubmittedAtLocal ?? CreatedAt)?.ToLocalTime().ToString("MMM d, yyyy h:mm tt") ?? "-";
}
