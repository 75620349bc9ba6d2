/*
 * Carries the outcome of creating a support checkout session. Success substitutes a default
 * message when none is given. Fail leaves the session id, URL and reference number as empty
 * strings.
 */
namespace CyreDor.Application.Services;

public sealed record SupportCheckoutSessionResult(
    bool IsSuccess,
    string CheckoutSessionId,
    string CheckoutUrl,
    string ReferenceNumber,
    string Message)
{
    public static SupportCheckoutSessionResult Success(
        string checkoutSessionId,
        string checkoutUrl,
        string referenceNumber,
        string message) => new(
            true,
            checkoutSessionId,
            checkoutUrl,
            referenceNumber,
            string.IsNullOrWhiteSpace(message) ? "Support checkout session created." : message);

    public static SupportCheckoutSessionResult Fail(string message) => new(
        false,
        string.Empty,
        string.Empty,
        string.Empty,
        message);
}
