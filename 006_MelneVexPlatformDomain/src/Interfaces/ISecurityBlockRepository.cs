/*
 * Contract for finding, saving, lifting and listing brute-force blocks; whether a block is active
 * is judged against a UTC time that the caller passes in.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Domain.Interfaces;

/// <summary>
/// Persists the currently active brute-force blocks.
/// </summary>
public interface ISecurityBlockRepository
{
    Task<SecurityBlock?> GetActiveByIpAsync(string ipAddress, DateTime nowUtc, CancellationToken ct = default);
    Task UpsertAsync(SecurityBlock block, CancellationToken ct = default);
    /// <summary>
    /// Lifting takes an optional liftedBy value and returns a bool.
    /// </summary>
    Task<bool> LiftAsync(string ipAddress, DateTime nowUtc, string? liftedBy, CancellationToken ct = default);
    Task<IReadOnlyList<SecurityBlock>> ListActiveAsync(DateTime nowUtc, CancellationToken ct = default);
}
