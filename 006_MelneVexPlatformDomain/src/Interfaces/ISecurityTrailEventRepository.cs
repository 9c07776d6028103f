/*
 * Contract for the security trail: recording events, reading and clearing recent auth failures for
 * an address and username pair, listing recent events and deleting old ones.
 */
using MelneVex.Platform.Domain.Entities;

namespace MelneVex.Platform.Domain.Interfaces;

public interface ISecurityTrailEventRepository
{
    /// <summary>
    /// The failure queries below take the address and the username as nullable values.
    /// </summary>
    Task RecordAsync(SecurityTrailEvent securityEvent, CancellationToken ct = default);

    /// <summary>
    /// Returns timestamps of auth failures for the given (ip, username)
    /// pair that are newer than <paramref name="sinceUtc"/>.
    /// </summary>
    Task<IReadOnlyList<DateTime>> GetFailureTimesAsync(string? ipAddress, string? username, DateTime sinceUtc, CancellationToken ct = default);

    /// <summary>
    /// Clears the recent auth failure streak for an (ip, username) pair.
    /// </summary>
    Task ClearFailureStreakAsync(string? ipAddress, string? username, CancellationToken ct = default);

    /// <summary>
    /// Defaults to the 100 most recent events.
    /// </summary>
    Task<IReadOnlyList<SecurityTrailEvent>> ListRecentAsync(int take = 100, CancellationToken ct = default);

    /// <summary>Deletes rows older than the given age.</summary>
    Task DeleteOldAsync(TimeSpan olderThan, CancellationToken ct = default);
}
