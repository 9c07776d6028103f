/*
 * Defines immutable records for one logged publish attempt of an SSO event and for one page of
 * such entries.
 */
namespace MelneVex.Identity.Infrastructure.Services;

/// <summary>
/// A single recorded publish attempt of an SSO event.
/// </summary>
public sealed record SsoEventPublishLogEntry
{
    public Guid Id { get; init; }
    public string Subject { get; init; } = string.Empty;
    public string PayloadSummary { get; init; } = string.Empty;
    public string? PayloadJson { get; init; }
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public long DurationMs { get; init; }
    public long? Sequence { get; init; }
    public DateTime Timestamp { get; init; }
}

public sealed record SsoEventPublishLogPage
{
    /// <summary>
    /// Items must be set at construction. Total, Page and PageSize are plain values that nothing
    /// here checks against Items.
    /// </summary>
    public required IReadOnlyList<SsoEventPublishLogEntry> Items { get; init; }
    public int Total { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }
}
