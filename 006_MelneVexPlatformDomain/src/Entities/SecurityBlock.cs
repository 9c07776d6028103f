/*
 * A temporary brute-force block on one address: why and when it was raised, when it expires, how
 * many times it was raised or extended (strikes) and, once lifted, when and by whom.
 */
namespace MelneVex.Platform.Domain.Entities;

public sealed class SecurityBlock
{
    private SecurityBlock(string ipAddress, string reason, DateTime blockedAtUtc, DateTime expiresAtUtc, int strikes)
    {
        IpAddress = ipAddress;
        Reason = reason;
        BlockedAtUtc = blockedAtUtc;
        ExpiresAtUtc = expiresAtUtc;
        Strikes = strikes;
    }

    public string IpAddress { get; }
    public string Reason { get; private set; }
    public DateTime BlockedAtUtc { get; }
    public DateTime ExpiresAtUtc { get; private set; }
    public int Strikes { get; private set; }
    public DateTime? LiftedAtUtc { get; private set; }
    public string? LiftedBy { get; private set; }

    /// <summary>A new block, first strike, lasting <paramref name="duration"/> from <paramref name="nowUtc"/>.</summary>
    public static SecurityBlock Create(string ipAddress, string reason, DateTime nowUtc, TimeSpan duration)
        => new(ipAddress, reason, nowUtc, nowUtc + duration, 1);

    /// <summary>Rebuilds a block from its stored row.</summary>
    public static SecurityBlock Hydrate(string ipAddress, string reason, DateTime blockedAtUtc, DateTime expiresAtUtc,
        int strikes, DateTime? liftedAtUtc, string? liftedBy)
        => new(ipAddress, reason, blockedAtUtc, expiresAtUtc, strikes) { LiftedAtUtc = liftedAtUtc, LiftedBy = liftedBy };

    /// <summary>Moves the expiry to <paramref name="newExpiresAtUtc"/> and counts one more strike.</summary>
    public void Extend(DateTime newExpiresAtUtc)
    {
        ExpiresAtUtc = newExpiresAtUtc;
        Strikes++;
    }
}
