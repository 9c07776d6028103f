/*
 * Result records that the infrastructure services hand back to the application layer: LDAP sync
 * counts, NATS publish outcomes, reference reconciliation counts and the WebAuthn ceremony steps.
 * The Succeeded and Failed factories set Success together with either the payload or ErrorMessage.
 */
namespace MelneVex.Identity.Application.Common.Interfaces;

// ── LDAP ─────────────────────────────────────────────────────────────────────

public sealed record LdapSyncResult
{
    public int Created { get; init; }
    public int Updated { get; init; }
    public int Skipped { get; init; }
    public int Failed { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = [];
}

// ── NATS ─────────────────────────────────────────────────────────────────────

public sealed record NatsPublishResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }

    public static NatsPublishResult Succeeded() => new() { Success = true };

    public static NatsPublishResult Failed(string error) =>
        new() { Success = false, ErrorMessage = error };
}

// ── Reconciliation ───────────────────────────────────────────────────────────

public sealed record ReconciliationResult
{
    public int AccessGroupEntriesRemoved { get; init; }
    public int AccessGroupsAffected { get; init; }
    public int RolesDeleted { get; init; }
    public IReadOnlyList<string> OrphanedClientIds { get; init; } = [];
}

// ── WebAuthn ─────────────────────────────────────────────────────────────────

/// <summary>
/// Challenge (Base64) and the options JSON for the browser's create call; both empty by default.
/// </summary>
public sealed record WebAuthnRegistrationChallengeResult
{
    public string Challenge { get; init; } = string.Empty;
    public string OptionsJson { get; init; } = string.Empty;
}

public sealed record WebAuthnRegistrationResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public Guid? CredentialId { get; init; }

    public static WebAuthnRegistrationResult Succeeded(Guid credentialId) =>
        new() { Success = true, CredentialId = credentialId };

    public static WebAuthnRegistrationResult Failed(string error) =>
        new() { Success = false, ErrorMessage = error };
}

/// <summary>
/// A default instance (empty Challenge) means the user has no stored credentials.
/// </summary>
public sealed record WebAuthnAssertionChallengeResult
{
    public string Challenge { get; init; } = string.Empty;
    public string OptionsJson { get; init; } = string.Empty;
}

public sealed record WebAuthnAssertionResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public Guid? UserId { get; init; }

    public static WebAuthnAssertionResult Succeeded(Guid userId) =>
        new() { Success = true, UserId = userId };

    public static WebAuthnAssertionResult Failed(string error) =>
        new() { Success = false, ErrorMessage = error };
}
