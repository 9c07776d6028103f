/*
 * Declares the feedback channel that the feedback dialog and the admin feedback page use:
 * submitting, listing and changing a submission's triage status.
 */
namespace BradeTro.Web.Services.Feedback;

/// <summary>
/// Hub-wide feedback from the admin console.
/// </summary>
public interface IFeedbackService
{
    Task<FeedbackSubmission> SubmitAsync(string category, string summary, string message, string? page, string? userName);

    Task<IReadOnlyList<FeedbackSubmission>> ListAsync(int limit = 200);

    /// <summary>False when no submission has that id or the status is not one of the known ones.</summary>
    Task<bool> UpdateStatusAsync(long id, string status);
}
