/*
 * Numbered lifecycle phases of the shared infrastructure; the explicit numbers keep stored values
 * stable.
 */
namespace MelneVex.Platform.Domain.Infrastructure;

/// <summary>
/// Lifecycle phase of the shared infra stack.
/// </summary>
public enum InfrastructurePhase
{
    NotStarted = 0,
    Installing = 1,
    NeedsAttention = 2,
    Ready = 3,
}
