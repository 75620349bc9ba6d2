/*
 * Carries the outcome of creating a premium checkout session: either its id, URL and reference
 * with a message, or a failure message with those three fields empty.
 */
namespace CyreDor.Application.Services;

public sealed record PremiumCheckoutSessionResult(
    bool IsSuccess,
    string CheckoutSessionId,
    string CheckoutUrl,
    string ReferenceNumber,
    string Message)
{
    /// <summary>
    /// A null, empty or whitespace message is replaced by a default confirmation text.
    /// </summary>
    public static PremiumCheckoutSessionResult Success(
        string checkoutSessionId,
        string checkoutUrl,
        string referenceNumber,
        string message) =>
        new(
            true,
            checkoutSessionId,
            checkoutUrl,
            referenceNumber,
            string.IsNullOrWhiteSpace(message) ? "Premium checkout session created." : message);

    public static PremiumCheckoutSessionResult Fail(string message) =>
        new(false, string.Empty, string.Empty, string.Empty, message);
}
