/*
 * Immutable outcome of a reseller registration: a success flag, an optional UTC registration time
 * and a message, which each factory fills with its own default when blank.
 */
namespace CyreDor.Application.Services;

public sealed record ResellerRegistrationResult(
    bool IsSuccess,
    DateTime? RegisteredAtUtc,
    string Message)
{
    public static ResellerRegistrationResult Success(DateTime? registeredAtUtc, string message)
    {
        return new ResellerRegistrationResult(
            true,
            registeredAtUtc,
            string.IsNullOrWhiteSpace(message) ? "Reseller registration completed." : message);
    }

    /// <summary>
    /// A failed result never carries a registration time.
    /// </summary>
    public static ResellerRegistrationResult Fail(string message)
    {
        return new ResellerRegistrationResult(
            false,
            null,
            string.IsNullOrWhiteSpace(message) ? "Reseller registration could not be saved." : message);
    }
}
