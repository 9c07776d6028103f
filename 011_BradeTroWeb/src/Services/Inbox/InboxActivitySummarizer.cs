/*
 * Turns a caller-supplied list of cached inbox messages and a current time into an
 * InboxActivitySummary, without any I/O. Summarize clamps the day count, derives a window start at
 * UTC midnight, and filters and sorts the messages once into a newest-first list. Per-app totals,
 * the daily series, the overall counts and the recent slice are all read from that one list, so
 * they agree on which messages are in the window.
 */
namespace BradeTro.Web.Services.Inbox;

/// <summary>
/// A time-boxed, per-app breakdown of an instance's inbox (stream) activity, derived from the
/// cached inbox messages and projected over a trailing window.
/// </summary>
/// <param name="WindowStartUtc">The start of the window (UTC midnight <paramref name="Days"/>
/// days ago); message counts are inclusive of it.</param>
/// <param name="Days">The window size in days.</param>
/// <param name="TotalCount">Messages in the window across all apps.</param>
/// <param name="UnreadCount">Messages in the window still <see cref="InboxMessageStatus.New"/>.</param>
/// <param name="PerApp">One row per app that posted to the instance in the window, newest first.</param>
/// <param name="DailyCounts">A dense <b>daily</b> bucket across the window — one entry per day,
/// zero-filled, oldest first.</param>
/// <param name="Recent">The most recent messages in the window, newest first (a small, capped slice).</param>
public sealed record InboxActivitySummary(
    DateTime WindowStartUtc,
    int Days,
    int TotalCount,
    int UnreadCount,
    IReadOnlyList<InboxActivityPerApp> PerApp,
    IReadOnlyList<InboxActivityDay> DailyCounts,
    IReadOnlyList<InboxMessage> Recent)
{
    /// <summary><c>true</c> when the window holds no messages at all.</summary>
    public bool IsEmpty => TotalCount == 0;
}

/// <summary>One day's message volume within an <see cref="InboxActivitySummary.DailyCounts"/> window.</summary>
/// <param name="DateUtc">UTC midnight of the day.</param>
/// <param name="Count">Messages that landed on that day. Zero for a day with nothing (zero-filled).</param>
public sealed record InboxActivityDay(DateTime DateUtc, int Count);

/// <summary>One app's totals within an <see cref="InboxActivitySummary"/> window.</summary>
/// <param name="AppId">The posting app's id.</param>
/// <param name="Count">Messages from that app in the window.</param>
/// <param name="UnreadCount">How many of those are still <see cref="InboxMessageStatus.New"/>.</param>
/// <param name="LastOccurredAtUtc">The newest in-window message's <c>occurredAt</c>.</param>
public sealed record InboxActivityPerApp(
    string AppId,
    int Count,
    int UnreadCount,
    DateTime LastOccurredAtUtc);

/// <summary>
/// Pure projection from a flat list of cached <see cref="InboxMessage"/>s to an
/// <see cref="InboxActivitySummary"/>. Only <c>New</c> and <c>Read</c> messages count;
/// the rest are bucketed by UTC calendar day. No I/O — the caller supplies the cached messages and the
/// current time, which keeps this trivially testable.
/// </summary>
public static class InboxActivitySummarizer
{
    /// <summary>Cap on the recent-messages slice carried by the summary.</summary>
    public const int RecentTake = 10;

    /// <summary>Maximum messages fetched from the local cache to summarize.</summary>
    public const int TakeLimit = 500;

    /// <summary>
    /// Projects <paramref name="messages"/> into a per-app breakdown over the last
    /// <paramref name="days"/> days as of <paramref name="nowUtc"/>. Messages whose status is
    /// neither <see cref="InboxMessageStatus.New"/> nor <see cref="InboxMessageStatus.Read"/>, or whose
    /// <c>OccurredAt</c> falls before the window, are ignored. Per-app rows are ordered newest activity
    /// first; the daily series is dense across the window (one <see cref="InboxActivityDay"/> per day,
    /// zero-filled), oldest first.
    /// </summary>
    public static InboxActivitySummary Summarize(IReadOnlyList<InboxMessage> messages, DateTime nowUtc, int days)
    {
        // A zero or negative day count becomes 1, so the window is just the current day; with the
        // upper clamp below, days always ends up in 1..90.
        if (days < 1)
            days = 1;
        // Clamp the upper bound too: the window is at most 90 days.
        if (days > 90)
            days = 90;

        // Counting back days − 1 makes the current day one of the window's days: with days 7 and
        // nowUtc at 15:30, the start is midnight six days earlier, covering seven calendar days.
        // The time of day in nowUtc is dropped, so every call on the same day gets the same start.
        var windowStart = nowUtc.Date.AddDays(-(days - 1));

        // Live + read messages whose occurrence timestamp falls inside the window, newest first.
        var inWindow = messages
            .Where(m => m.Status is InboxMessageStatus.New or InboxMessageStatus.Read)
            .Where(m => m.OccurredAt >= windowStart)
            .OrderByDescending(m => m.OccurredAt)
            .ToList();

        // AppIds that differ only in case form one row. Because inWindow is already newest first,
        // each group's first message is its newest, so the row's AppId keeps that message's
        // spelling. The rows are then reordered by their newest message.
        var perApp = inWindow
            .GroupBy(m => m.AppId, StringComparer.OrdinalIgnoreCase)
            .Select(g => new InboxActivityPerApp(
                AppId: g.Key,
                Count: g.Count(),
                UnreadCount: g.Count(m => m.Status == InboxMessageStatus.New),
                LastOccurredAtUtc: g.Max(m => m.OccurredAt)))
            .OrderByDescending(a => a.LastOccurredAtUtc)
            .ToList();

        // Dense daily series across the whole window — empty days included, zero-filled.
        var daily = Enumerable.Range(0, days)
            .Select(i => windowStart.AddDays(i))
            .Select(date => new InboxActivityDay(
                DateUtc: date,
                Count: inWindow.Count(m => m.OccurredAt.Date == date)))
            .ToList();

        // TotalCount and UnreadCount are taken over the whole filtered list, and Recent holds its
        // first RecentTake items, which are the ten newest. The daily series counts a message on a
        // day when the message's date part equals that day's midnight.
        return new InboxActivitySummary(
            WindowStartUtc: windowStart,
            Days: days,
            TotalCount: inWindow.Count,
            UnreadCount: inWindow.Count(m => m.Status == InboxMessageStatus.New),
            PerApp: perApp,
            DailyCounts: daily,
            Recent: inWindow.Take(RecentTake).ToList());
    }
}
