/*
 * Describes the outcome of a security gate check: either allowed, or refused with the block's
 * expiry and reason.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Domain.ValueObjects;

namespace BradeTro.Web.Services.Security;

public sealed record SecurityGateResult(
    bool Allowed,
    DateTime? BlockedUntil = null,
    string? Reason = null,
    bool Permanent = false)
{
    public static SecurityGateResult Allow() => new(true);
    /// <summary>
    /// Copies the block's expiry into BlockedUntil, and a result built here is never marked
    /// permanent.
    /// </summary>
    public static SecurityGateResult Block(SecurityBlock block)
        => new(false, block.ExpiresAtUtc, block.Reason, Permanent: false);
}
