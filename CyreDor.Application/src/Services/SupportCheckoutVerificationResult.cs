/*
 * Reports whether a support checkout was verified; Success supplies a thank-you message when the
 * given one is blank.
 */
namespace CyreDor.Application.Services;

public sealed record SupportCheckoutVerificationResult(
    bool IsSuccess,
    string Message)
{
    public static SupportCheckoutVerificationResult Success(string message) => new(
        true,
        string.IsNullOrWhiteSpace(message) ? "Thank you for supporting CyreDor." : message);

    public static SupportCheckoutVerificationResult Fail(string message) => new(false, message);
}
