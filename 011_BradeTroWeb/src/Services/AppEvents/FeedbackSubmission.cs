using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// Public projection of a submitted feedback record.
/// </summary>
public sealed record FeedbackSubmission(
    string FeedbackId,
    string SourceAppId,
    string SourceInstanceId,
    string SubmitterUserId,
    string Title,
    string Message,
    string AppDeepLink,
    FeedbackStatus Status,
    string? TicketDeepLink,
    long? TicketNumber,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc)
{
    /// <summary>
    /// The instance id that owns the <see cref="TicketDeepLink"/>.
    /// </summary>
    public string? TicketInstanceId { get; init; }
}
