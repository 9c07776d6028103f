/*
 * Records one external provider login for a user, stamped with its UTC creation time.
 */
using System;
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Users;

public sealed record UserLogin(
    string Provider,
    string ProviderKey,
    string? DisplayName = null)
{
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}
