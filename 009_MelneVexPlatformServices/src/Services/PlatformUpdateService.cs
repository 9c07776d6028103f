/*
 * Declares immutable data records for a platform update: the request describing what to apply, a
 * progress snapshot for a running update, and a history entry recording the outcome of one
 * attempt. No behaviour lives here; the records only carry values between the code that applies
 * updates and the code that reports on them. TriggeredAtUtc is not required, so a request that
 * omits it holds the default DateTime.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using MelneVex.Platform.Services.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Request to apply a platform update.
/// </summary>
public sealed record PlatformUpdateRequest
{
    /// <summary>The version tag being applied (e.g. "v0.1.30").</summary>
    public required string Version { get; init; }

    /// <summary>Directory containing the update payload.</summary>
    public required string PayloadDir { get; init; }

    /// <summary>Expected SHA-256 of the payload, if provided.</summary>
    public string? ExpectedSha256 { get; init; }

    /// <summary>Human-readable description of who triggered the update.</summary>
    public string? TriggeredBy { get; init; }

    /// <summary>UTC timestamp when the request was created.</summary>
    public DateTime TriggeredAtUtc { get; init; }
}

/// <summary>
/// Progress entry for a running update.
/// </summary>
public sealed record PlatformUpdateProgress
{
    /// <summary>
    /// Every property except IsTerminal is required, so an object initializer that leaves one out
    /// fails to compile; IsTerminal defaults to false.
    /// </summary>
    public required string Stage { get; init; }
    public required string Message { get; init; }
    public required string Version { get; init; }
    public required DateTime StartedAtUtc { get; init; }
    public required DateTime UpdatedAtUtc { get; init; }
    public bool IsTerminal { get; init; }
}

/// <summary>
/// History entry for an update attempt.
/// </summary>
public sealed record PlatformUpdateHistoryEntry
{
    /// <summary>
    /// All five members are required, so every history entry carries both versions, a status, a
    /// message and a timestamp.
    /// </summary>
    public required string FromVersion { get; init; }
    public required string ToVersion { get; init; }
    public required string Status { get; init; }
    public required string Message { get; init; }
    public required DateTime AppliedAtUtc { get; init; }
}
