namespace CyreDor.Application.Services;

/// <summary>
/// The result of an activation call, carrying the registered user identity on success.
/// </summary>
public sealed record ActivationResult(bool IsSuccess, string Message, RegisteredUserIdentity? RegisteredUser)
{
    /// <summary>
    /// Success always pairs the message with a non-null user.
    /// </summary>
    public static ActivationResult Success(string message, RegisteredUserIdentity registeredUser)
        => new(true, message, registeredUser);

    /// <summary>
    /// Failures carry no user, so check IsSuccess before reading RegisteredUser.
    /// </summary>
    public static ActivationResult Fail(string message)
        => new(false, message, null);
}
