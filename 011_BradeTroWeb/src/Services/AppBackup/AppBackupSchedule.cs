/*
 * Turns a job's HH:mm string into two decisions: IsDue checks whether the current local minute is
 * the scheduled one, and ShouldCatchUp checks whether today's time has passed with no success
 * since. Both go through Parse, which rejects bad input with FormatException.
 */
namespace BradeTro.Web.Services.AppBackup;

/// <summary>
/// Daily schedule: one local clock time per job. The tick matches only the exact
/// minute (a few-second clock wander could otherwise fire the same time twice into
/// the same 60s window).
/// </summary>
public static class AppBackupSchedule
{
    public static bool IsDue(string hhmm, DateTime nowLocal)
    {
        var (hour, minute) = Parse(hhmm);
        // Seconds are ignored: for "02:30", 02:30:00 through 02:30:59 are due and 02:31 is not.
        return nowLocal.Hour == hour && nowLocal.Minute == minute;
    }

    /// <summary>
    /// True when today's scheduled time has passed and there is no successful run since then.
    /// </summary>
    public static bool ShouldCatchUp(string hhmm, DateTime? lastSuccessUtc, DateTime nowLocal)
    {
        var (hour, minute) = Parse(hhmm);
        // Example: for "02:30" at 09:00 local, with the last success at 02:31 local yesterday,
        // windowStart is 02:30 today and the success is earlier, so the result is true. Any time
        // before 02:30 today gives false.
        var windowStart = nowLocal.Date.AddHours(hour).AddMinutes(minute);
        if (nowLocal < windowStart) return false;
        // The stored success time is UTC, so it is converted to local time before being compared
        // with the local window.
        var last = lastSuccessUtc?.ToLocalTime();
        return last is null || last.Value < windowStart;
    }

    private static (int Hour, int Minute) Parse(string hhmm)
    {
        // Split with a count of 2 leaves any further colons in the minute part, so "12:30:00"
        // fails TryParse and throws, while "7:05" parses as hour 7, minute 5. A null input becomes
        // an empty string and also throws.
        var parts = (hhmm ?? "").Split(':', 2);
        if (parts.Length != 2 || !int.TryParse(parts[0], out var h) ||
            !int.TryParse(parts[1], out var m) || h is < 0 or > 23 || m is < 0 or > 59)
            throw new FormatException($"Invalid schedule time '{hhmm}' — expected HH:mm (00:00-23:59).");
        return (h, m);
    }
}
