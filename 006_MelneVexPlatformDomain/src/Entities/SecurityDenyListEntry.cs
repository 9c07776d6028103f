/*
 * One deny-list entry: the denied range, an optional note, who added it and when (UTC).
 */
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Domain.Entities;

public sealed class SecurityDenyListEntry
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public CidrRange Range { get; init; } = null!;
    public string? Note { get; init; }
    public string? CreatedBy { get; init; }
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
}
