namespace CyreDor.Application.Services;

using System.Text.Json.Serialization;

/// <summary>
/// Receipt returned for one remote command, identified by its command id.
/// </summary>
public sealed record PresentationRemoteAcknowledgement(
    [property: JsonPropertyName("commandId")] Guid CommandId,
    [property: JsonPropertyName("status")] string Status);
