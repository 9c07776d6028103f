/*
 * Decides from the caller's failure timestamps and current time whether to block; it keeps no
 * state, so every call recomputes from the whole list.
 */
namespace MelneVex.Platform.Domain.Security;

public static class SecurityThrottlePolicy
{
    public static SecurityPolicyDecision Evaluate(
        IReadOnlyList<DateTime> failureTimesUtc,
        SecurityThrottleOptions options,
        DateTime nowUtc)
    {
        var windowStart = nowUtc - options.Window;
        // Both window ends are inclusive, and timestamps later than nowUtc are not counted.
        var failuresInWindow = failureTimesUtc.Count(t => t >= windowStart && t <= nowUtc);

        if (failuresInWindow < options.MaxFailures)
        {
            return new SecurityPolicyDecision { FailuresInWindow = failuresInWindow };
        }

        // With the defaults, seven failures give 3, so the loop doubles twice: 15, then 30, then
        // 60 minutes, each step capped at MaxBlockDuration.
        var additionalFailures = failureTimesUtc.Count(t => t >= windowStart && t <= nowUtc) - options.MaxFailures + 1;
        var duration = options.BaseBlockDuration;
        for (var i = 1; i < additionalFailures; i++)
        {
            duration = TimeSpan.FromMilliseconds(Math.Min(
                duration.TotalMilliseconds * options.EscalationFactor,
                options.MaxBlockDuration.TotalMilliseconds));
        }

        return new SecurityPolicyDecision
        {
            ShouldBlock = true,
            BlockDuration = duration,
            FailuresInWindow = failuresInWindow
        };
    }
}
