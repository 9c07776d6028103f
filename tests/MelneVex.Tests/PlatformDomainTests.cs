/*
 * Rules of the platform domain (part 006): the security throttle's block decisions, CIDR ranges
 * and restart-policy parsing.
 */
using System.Net;
using MelneVex.Platform.Domain.Security;
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Tests;

public class PlatformDomainTests
{
    /// <summary>
    /// A fixed UTC clock keeps the window arithmetic the same on every run.
    /// </summary>
    private static readonly DateTime Now = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Turns minute offsets into failure timestamps that many minutes before Now.
    /// </summary>
    private static IReadOnlyList<DateTime> FailuresMinutesAgo(params int[] minutes) =>
        minutes.Select(m => Now.AddMinutes(-m)).ToList();

    [Fact]
    public void Throttle_BlocksOnlyWhenFailuresInTheWindowReachTheLimit()
    {
        var options = SecurityThrottleOptions.Defaults;

        // Of six failures, those 1 to 4 minutes ago fall inside the default window and those 30
        // and 40 minutes ago do not. That gives 4 in the window, one short of blocking, so the
        // block duration is zero.
        var under = SecurityThrottlePolicy.Evaluate(FailuresMinutesAgo(1, 2, 3, 4, 30, 40), options, Now);
        Assert.False(under.ShouldBlock);
        Assert.Equal(4, under.FailuresInWindow);
        Assert.Equal(TimeSpan.Zero, under.BlockDuration);

        // Five failures in the window reach the default limit and block for exactly the base
        // duration.
        var atLimit = SecurityThrottlePolicy.Evaluate(FailuresMinutesAgo(1, 2, 3, 4, 5), options, Now);
        Assert.True(atLimit.ShouldBlock);
        Assert.Equal(options.BaseBlockDuration, atLimit.BlockDuration);
    }

    [Fact]
    public void Throttle_EscalatesPerExtraFailure_UpToTheMaximum()
    {
        var options = SecurityThrottleOptions.Defaults;

        // Seven failures in the window are two past the limit of five, which escalates the block
        // to 60 minutes.
        var twoMore = SecurityThrottlePolicy.Evaluate(FailuresMinutesAgo(1, 1, 2, 2, 3, 3, 4), options, Now);
        Assert.Equal(TimeSpan.FromMinutes(60), twoMore.BlockDuration);

        // Forty failures at the same instant would escalate far past the cap, so the duration is
        // clamped to MaxBlockDuration.
        var many = SecurityThrottlePolicy.Evaluate(Enumerable.Repeat(Now, 40).ToList(), options, Now);
        Assert.Equal(options.MaxBlockDuration, many.BlockDuration);
    }

    [Fact]
    public void CidrRange_MasksHostBits_AndMatchesByFamily()
    {
        // Spaces are trimmed and host bits are masked, so .77 becomes .0 in the normalized form.
        var range = CidrRange.Parse(" 192.168.1.77/24 ");
        Assert.Equal("192.168.1.0/24", range.Normalized);
        Assert.True(range.Contains(IPAddress.Parse("192.168.1.200")));
        Assert.False(range.Contains(IPAddress.Parse("192.168.2.1")));
        // An IPv4-mapped IPv6 address does not match an IPv4 range, because matching is by address
        // family.
        Assert.False(range.Contains(IPAddress.Parse("::ffff:192.168.1.5")));
        // Ranges that normalize to the same network compare equal.
        Assert.Equal(CidrRange.Parse("192.168.1.0/24"), range);

        // A bare address with no prefix contains that same address.
        Assert.True(CidrRange.Parse("10.0.0.5").Contains(IPAddress.Parse("10.0.0.5")));
        Assert.True(CidrRange.Parse("fd00::/8").Contains(IPAddress.Parse("fd12::1")));
        Assert.True(CidrRange.Parse("10.0.0.0/12").Contains(IPAddress.Parse("10.15.255.255")));
        Assert.False(CidrRange.Parse("10.0.0.0/12").Contains(IPAddress.Parse("10.16.0.0")));
    }

    [Fact]
    public void CidrRange_RejectsBadText()
    {
        // Parse throws on a prefix over 32 for IPv4, while TryParse returns false and a null range
        // for a host name or null input.
        Assert.Throws<FormatException>(() => CidrRange.Parse("10.0.0.0/33"));
        Assert.False(CidrRange.TryParse("host.example", out var none));
        Assert.Null(none);
        Assert.False(CidrRange.TryParse(null, out _));
    }

    [Fact]
    public void RestartPolicy_ParsesText_AndMapsToSystemdAndPodman()
    {
        // Parsing ignores case, and unknown or null text defaults to Always.
        Assert.Equal(AppRestartPolicy.OnFailure, AppRestartPolicyExtensions.ParseOrDefault("onfailure"));
        Assert.Equal(AppRestartPolicy.None, AppRestartPolicyExtensions.ParseOrDefault("NONE"));
        Assert.Equal(AppRestartPolicy.Always, AppRestartPolicyExtensions.ParseOrDefault("sometimes"));
        Assert.Equal(AppRestartPolicy.Always, AppRestartPolicyExtensions.ParseOrDefault(null));
        // The mapped strings differ from the enum names, for example OnFailure becomes
        // "on-failure" and None becomes "no" for Podman.
        Assert.Equal("on-failure", AppRestartPolicy.OnFailure.SystemdValue());
        Assert.Equal("no", AppRestartPolicy.None.PodmanValue());
        Assert.Equal("always", AppRestartPolicy.Always.SystemdValue());
    }
}
