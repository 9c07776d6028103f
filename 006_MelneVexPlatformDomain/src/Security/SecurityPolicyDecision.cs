/*
 * Result of SecurityThrottlePolicy.Evaluate; BlockDuration stays zero unless ShouldBlock is true.
 */
namespace MelneVex.Platform.Domain.Security;

public sealed record SecurityPolicyDecision
{
    public bool ShouldBlock { get; init; }
    public TimeSpan BlockDuration { get; init; } = TimeSpan.Zero;
    public int FailuresInWindow { get; init; }
}
