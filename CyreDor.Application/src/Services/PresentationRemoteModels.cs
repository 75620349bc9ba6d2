/*
 * Holds the data shapes for polling remote presentation commands: an envelope with a success flag,
 * a message and a list of commands. Each command carries an identifier, an action, an optional
 * slide number, options and an expiry time.
 */
namespace CyreDor.Application.Services;

public sealed class PresentationRemoteResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public List<PresentationRemoteCommand> Commands { get; set; } = [];
}

public sealed class PresentationRemoteCommand
{
    public Guid CommandId { get; set; }
    public string Action { get; set; } = string.Empty;
    public int? SlideNumber { get; set; }
    public PresentationRemoteOptions? Options { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}
