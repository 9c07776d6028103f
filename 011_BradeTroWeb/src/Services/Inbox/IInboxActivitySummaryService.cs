/*
 * Declares the per-user inbox activity summary that the portal's activity page shows.
 */
namespace BradeTro.Web.Services.Inbox;

/// <summary>
/// Summarizes one user's inbox over the last days.
/// </summary>
public interface IInboxActivitySummaryService
{
    Task<InboxActivitySummary> GetSummaryAsync(string userId, int days = 7, CancellationToken ct = default);
}
