/*
 * Immutable record of one rejected event submission: the ids and subject the caller claimed, the
 * payload it sent, why it was refused, and its resolution state. Every string defaults to empty
 * rather than null. Id, OccurredAt and CreatedAt default to a fresh Guid and the UTC time at
 * construction, so an initializer only needs to set what it knows.
 */
namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// One rejected ingest attempt. Persisted so the admin can see what an
/// app is *trying* to emit (and why we refused) without those attempts
/// silently vanishing into a Serilog warning.
/// </summary>
public sealed record AppEventViolation
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>The eventId the caller supplied. May be empty for synthetic rows.</summary>
    public string EventId { get; init; } = "";

    /// <summary>AppId from the request body (or the directory fallback).</summary>
    public string AppId { get; init; } = "";

    /// <summary>InstanceId the caller claimed in the payload.</summary>
    public string InstanceIdClaimed { get; init; } = "";

    /// <summary>Producer-supplied structured type (e.g. <c>auth.user.failed_login</c>).</summary>
    public string Subject { get; init; } = "";

    /// <summary>
    /// Left unset, Reason and Status take their enum's zero value.
    /// </summary>
    public AppEventViolationReason Reason { get; init; }

    /// <summary>JSON serialization of the offending event payload.</summary>
    public string PayloadJson { get; init; } = "";

    /// <summary>Validator's rejection message.</summary>
    public string Error { get; init; } = "";

    public AppEventViolationStatus Status { get; init; }

    /// <summary>Producer's claimed timestamp.</summary>
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;

    /// <summary>Server-receipt time.</summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Nullable with no default, so this and ResolutionNote stay null unless an initializer sets
    /// them.
    /// </summary>
    public DateTime? ResolvedAt { get; init; }

    public string? ResolutionNote { get; init; }
}
