/*
 * Immutable record with value equality holding activation and configuration flags plus optional
 * license id, UTC verification time and endpoint.
 */
namespace CyreDor.Application.Services;

public sealed record ActivationStatus(
    bool IsActivated,
    bool IsConfigured,
    string? LicenseId,
    DateTime? LastVerifiedAtUtc,
    string? EndpointUrl);
