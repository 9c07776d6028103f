/*
 * Declares the data passed between the application layer and directory, import and inbox services.
 * The two LDAP result records come from Succeeded and Failed factories. These set Success together
 * with either the payload or ErrorMessage, so callers should check Success before reading User or
 * UserCount.
 */
namespace MelneVex.Identity.Application.Common.Interfaces;

// ── LDAP ─────────────────────────────────────────────────────────────────────

public record LdapUserEntry(
    string Username,
    string Email,
    string? FirstName,
    string? LastName,
    string? PhoneNumber,
    string? Department,
    string? EmployeeId,
    string? DistinguishedName,
    string? DisplayName);

/// <summary>
/// After Succeeded, ErrorMessage stays null; after Failed, User stays null.
/// </summary>
public sealed record LdapAuthenticationResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public LdapUserEntry? User { get; init; }

    public static LdapAuthenticationResult Succeeded(LdapUserEntry user) =>
        new() { Success = true, User = user };

    public static LdapAuthenticationResult Failed(string error) =>
        new() { Success = false, ErrorMessage = error };
}

/// <summary>
/// Failed leaves UserCount at its default of 0, so a zero count alone does not show whether the
/// test failed.
/// </summary>
public sealed record LdapConnectionTestResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public int UserCount { get; init; }

    public static LdapConnectionTestResult Succeeded(int userCount) =>
        new() { Success = true, UserCount = userCount };

    public static LdapConnectionTestResult Failed(string error) =>
        new() { Success = false, ErrorMessage = error };
}

/// <summary>
/// Message defaults to an empty string. Errors starts as an empty list, and it can still be
/// appended to after construction because only the reference is init-only.
/// </summary>
public class ImportResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int StatementsExecuted { get; init; }
    public List<string> Errors { get; init; } = [];
}

// ── Inbox Push ────────────────────────────────────────────────────────────────

public sealed record InboxMessagePush(
    Guid MessageId,
    string AppId,
    string InstanceId,
    string EventType,
    string Title,
    string Body,
    InboxMessageSeverity Severity,
    string? DeepLink,
    string? ActorName,
    DateTimeOffset OccurredAt);
