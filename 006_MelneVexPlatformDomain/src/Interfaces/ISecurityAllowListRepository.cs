/*
 * Contract for storing the allow list as CIDR ranges, each with an optional note and the time it
 * was added.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Domain.Interfaces;

/// <summary>
/// Persists the server-wide allow list of address ranges.
/// </summary>
public interface ISecurityAllowListRepository
{
    /// <summary>
    /// Entries are added as a parsed CidrRange but removed by their CIDR text, and RemoveAsync
    /// returns a bool.
    /// </summary>
    Task AddAsync(CidrRange range, string? note, CancellationToken ct = default);
    Task<bool> RemoveAsync(string cidrText, CancellationToken ct = default);
    Task<IReadOnlyList<(CidrRange Range, string? Note, DateTime AddedAt)>> ListAsync(CancellationToken ct = default);
}
