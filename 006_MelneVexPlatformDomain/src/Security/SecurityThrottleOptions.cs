/*
 * Settings read by SecurityThrottlePolicy.Evaluate; by default five failures in ten minutes block
 * for fifteen minutes, doubling per further failure up to a day.
 */
namespace MelneVex.Platform.Domain.Security;

public sealed record SecurityThrottleOptions
{
    public int MaxFailures { get; init; } = 5;
    public TimeSpan Window { get; init; } = TimeSpan.FromMinutes(10);
    public TimeSpan BaseBlockDuration { get; init; } = TimeSpan.FromMinutes(15);
    public double EscalationFactor { get; init; } = 2.0;
    public TimeSpan MaxBlockDuration { get; init; } = TimeSpan.FromHours(24);

    public static SecurityThrottleOptions Defaults { get; } = new();
}
