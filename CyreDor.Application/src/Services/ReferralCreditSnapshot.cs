/*
 * Immutable record pairing an optional referral code with an integer count of referral credits.
 */
namespace CyreDor.Application.Services;

public sealed record ReferralCreditSnapshot(
    string? ReferralCode,
    int ReferralCredits);
