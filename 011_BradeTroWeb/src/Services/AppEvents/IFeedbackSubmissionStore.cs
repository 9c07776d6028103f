/*
 * Declares the store of feedback that portal users submitted to managed apps, kept in step with
 * the ticket echoes, and listed per submitter on the portal's feedback page.
 */
namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// Persisted feedback submissions and their ticket state.
/// </summary>
public interface IFeedbackSubmissionStore
{
    Task UpsertSubmittedAsync(FeedbackSubmission s, CancellationToken ct = default);

    /// <summary>False when no submission matches the source app and feedback id.</summary>
    Task<bool> UpdateTicketAsync(
        string sourceAppId, string feedbackId, FeedbackStatus status,
        string? ticketDeepLink, long? ticketNumber, string? ticketInstanceId, CancellationToken ct = default);

    Task<IReadOnlyList<FeedbackSubmission>> ListBySubmitterAsync(string submitterUserId, int take = 100, CancellationToken ct = default);
}
