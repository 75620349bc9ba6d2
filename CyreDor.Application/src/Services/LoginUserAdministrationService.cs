/*
 * Defines immutable records used to show login user accounts and to report the outcome of security
 * updates. The account summary keeps the raw fields and derives display text from them, showing
 * "-" where a value is blank. The result record is normally built through its Success and Fail
 * factories.
 */
using System.Security.Cryptography;

namespace CyreDor.Application.Services;

public sealed record LoginUserAccountSummary(
    string Username,
    string FirstName,
    string LastName,
    string MiddleInitial,
    string ActivationCode,
    string EmailAddress,
    string Role,
    bool IsActive,
    bool MustChangePassword,
    string PasswordPreview,
    string PinPreview,
    bool IsEmailSent,
    DateTime? CreatedAt)
{
    public string FullName
    {
        get
        {
            // The initial's trailing dot is trimmed and then added back, so both "b" and "b."
            // become " b.".
            var middle = string.IsNullOrWhiteSpace(MiddleInitial) ? string.Empty : " " + MiddleInitial.Trim().TrimEnd('.') + ".";
            // For example, LastName "Cruz", FirstName "Ana" and initial "b." give "Cruz, Ana b.".
            // With an empty FirstName, "Cruz, " is trimmed to "Cruz".
            return (LastName + ", " + FirstName + middle)
                .Replace("  ", " ")
                .Trim(' ', ',');
        }
    }

    public string StatusText => IsActive ? "Active" : "Disabled";
    /// <summary>
    /// The stored time is converted to local time before formatting, and "-" is shown when no time
    /// is set.
    /// </summary>
    public string RegisteredAtText => CreatedAt?.ToLocalTime().ToString("MMM d, yyyy h:mm tt") ?? "-";
    public string ActivationCodeText => string.IsNullOrWhiteSpace(ActivationCode) ? "-" : ActivationCode.Trim();
    public string EmailAddressText => string.IsNullOrWhiteSpace(EmailAddress) ? "-" : EmailAddress.Trim();
    public string PasswordStatusText => string.IsNullOrWhiteSpace(PasswordPreview) ? "-" : PasswordPreview.Trim();
    public string PinStatusText => string.IsNullOrWhiteSpace(PinPreview) ? "-" : PinPreview.Trim();
}

public sealed record SecurityUpdateResult(bool IsSuccess, string Message, string Username = "", string ActivationCode = "")
{
    public static SecurityUpdateResult Success(string message, string username = "", string activationCode = "")
        => new(true, message, username, activationCode);

    /// <summary>
    /// A failure always leaves Username and ActivationCode as empty strings.
    /// </summary>
    public static SecurityUpdateResult Fail(string message)
        => new(false, message);
}
