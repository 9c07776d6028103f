/*
 * Holds an immutable snapshot of one consumer's counters and health; the strings default to empty
 * rather than null.
 */
namespace MelneVex.Identity.Infrastructure.Services;

/// <summary>One observed consumer.</summary>
public sealed record NatsConsumerInfo
{
    public string Name { get; init; } = string.Empty;
    public string Stream { get; init; } = string.Empty;
    public long Pending { get; init; }
    public long AckFloor { get; init; }
    public long Delivered { get; init; }
    public long IdleSeconds { get; init; }
    /// <summary>
    /// Left unset, this takes the enum's default zero value.
    /// </summary>
    public NatsConsumerHealth Health { get; init; }
}
