namespace CyreDor.Application.ViewModels;

/// <summary>
/// Eligible student for a certificate.
/// </summary>
public sealed record CertificateEligibleLearner(
    int StudentId,
    string Name,
    double GeneralAverage
);
