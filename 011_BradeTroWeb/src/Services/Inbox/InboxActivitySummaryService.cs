/*
 * Builds a user's recent inbox activity summary by fetching their messages through the inbox
 * service and passing them to a summarizer with the current UTC time and a day window.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BradeTro.Web.Services.Inbox;

public sealed class InboxActivitySummaryService : IInboxActivitySummaryService
{
    private readonly IInboxService _inbox;

    public InboxActivitySummaryService(IInboxService inbox)
    {
        _inbox = inbox;
    }

    public async Task<InboxActivitySummary> GetSummaryAsync(
        string userId,
        int days = 7,
        CancellationToken ct = default)
    {
        var nowUtc = DateTime.UtcNow;
        // Fetches at most 500 messages; the other filter arguments are null.
        IReadOnlyList<InboxMessage> recent =
            await _inbox.ListAsync(userId, null, 500, null, ct);

        return InboxActivitySummarizer.Summarize(recent, nowUtc, days);
    }
}
