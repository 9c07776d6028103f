/*
 * Contract for the deny list of CIDR ranges; unlike allow-list entries, these also take who
 * created them and are listed as SecurityDenyListEntry records.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Domain.Interfaces;

public interface ISecurityDenyListRepository
{
    Task AddAsync(CidrRange range, string? note, string? createdBy, CancellationToken ct = default);
    Task<bool> RemoveAsync(string cidrText, CancellationToken ct = default);
    Task<IReadOnlyList<SecurityDenyListEntry>> ListAsync(CancellationToken ct = default);
}
