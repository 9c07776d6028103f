/*
 * Defines the three results of checking an installed app's contract: ready, failed or timed out.
 */
using MelneVex.Platform.Domain.ValueObjects;
using MelneVex.Platform.Domain.Entities;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Outcome of verifying an installed app's contract.
/// </summary>
public enum ContractVerificationOutcome
{
    Ready,
    Failed,
    TimedOut,
}
