/*
 * Immutable record for one inbox entry: the target user, source app and event, display text,
 * severity and read state. String fields that are not nullable default to empty strings, so a new
 * instance never holds null in them.
 */
using MelneVex.Identity.Application.Common.Interfaces;

namespace BradeTro.Web.Services.Inbox;

/// <summary>
/// One row in a user's inbox — an event projected from a managed app into a personal message.
/// </summary>
public sealed record InboxMessage
{
    public Guid Id { get; init; }

    public string UserId { get; init; } = "";

    public string AppId { get; init; } = "";
    public string? InstanceId { get; init; }
    public string EventType { get; init; } = "";
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";

    public InboxMessageSeverity Severity { get; init; } = InboxMessageSeverity.FYI;

    public string? DeepLink { get; init; }

    public string? ActorId { get; init; }

    public string? ActorName { get; init; }

    public string? DedupKey { get; init; }

    public InboxMessageStatus Status { get; init; }

    public DateTime OccurredAt { get; init; }

    public DateTime? ReadAt { get; init; }
    /// <summary>
    /// Set from the clock when the instance is built unless an initializer overrides it; OccurredAt
    /// has no such default.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}
