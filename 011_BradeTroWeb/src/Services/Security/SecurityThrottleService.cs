/*
 * Gates admin sign-in by client address and turns repeated failed logins into stored blocks.
 * CheckAsync answers before credentials are checked, consulting the allow-list, then the
 * deny-list, then any block active at the current clock reading. RecordFailureAsync writes the
 * failure to the trail, reads back the window of failures for the same address and username pair,
 * and lets SecurityThrottlePolicy decide whether a block is created or extended.
 * RecordSuccessAsync wipes that pair's streak. The only mutable state is the prune stamp, which
 * throttles the retention sweep that failures trigger.
 */
using System.Net;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Domain.Security;
using Microsoft.Extensions.Options;

namespace BradeTro.Web.Services.Security;

/// <summary>
/// The pre-auth login throttle + auto-block brain. <see cref="CheckAsync"/> runs BEFORE
/// authentication (so an attacker who's been blocked can't even reach the password check);
/// <see cref="RecordFailureAsync"/> and <see cref="RecordSuccessAsync"/> run once authentication resolves.
///
/// ### Failure path
///
/// 1. Allow-list match → just record an <c>AllowListed</c> trail row, never increment the regular
///    per-IP streak, never escalate.
/// 2. Otherwise record an <c>AuthFailure</c> trail row, fetch the failures in the policy window,
///    and ask the policy whether to escalate. If it does (and the IP isn't already blocked),
///    upsert a single <c>SecurityBlock</c> row and emit a <c>Blocked</c> trail row plus an
///    alert. If the IP IS already blocked (e.g. they hit the limit again while still in
///    timeout), extend the existing block by one duration.
///
/// ### Success path
///
/// Clear the <c>AuthFailure</c> streak rows for the address and username. Other trail rows
/// stay so the operator can see the pattern in retrospect; only the live counter resets.
///
/// ### Fail-open
///
/// Every IO call is wrapped in a try/catch that logs and falls back to "allow". The throttle is
/// meant to slow attackers down, not to lock legitimate operators out when the DB hiccups. Once
/// the database is healthy again the regular block logic resumes.
/// </summary>
public sealed class SecurityThrottleService : ISecurityThrottle
{
    private readonly ISecurityBlockRepository _blocks;
    private readonly ISecurityTrailEventRepository _events;
    private readonly ISecurityAllowListRepository _allowList;
    private readonly ISecurityDenyListRepository _denyList;
    private readonly ISecurityNotifier _notifier;
    private readonly SecurityThrottleOptions _options;
    private readonly TimeProvider _clock;
    private readonly ILogger<SecurityThrottleService> _logger;
    /// <summary>
    /// Stamp of the last retention sweep. It starts at MinValue, so the first failure recorded on
    /// this instance always sweeps, because Now minus MinValue far exceeds the cooldown. It is
    /// plain instance state, so each instance keeps its own cooldown.
    /// </summary>
    private DateTime _lastPruneUtc = DateTime.MinValue;

    public SecurityThrottleService(
        ISecurityBlockRepository blocks,
        ISecurityTrailEventRepository events,
        ISecurityAllowListRepository allowList,
        ISecurityDenyListRepository denyList,
        ISecurityNotifier notifier,
        IOptions<SecurityThrottleOptions> options,
        TimeProvider clock,
        ILogger<SecurityThrottleService> logger)
    {
        _blocks = blocks;
        _events = events;
        _allowList = allowList;
        _denyList = denyList;
        _notifier = notifier;
        _options = options.Value;
        _clock = clock;
        _logger = logger;
    }

    public async Task<SecurityGateResult> CheckAsync(string ipAddress, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ipAddress))
        {
            // No socket address to check; we don't block the path just because the address
            // is unknown.
            return SecurityGateResult.Allow();
        }

        try
        {
            // Allow-list is checked first so the operator can guarantee their own access during
            // an active incident even if some earlier code path is about to block them.
            if (await IsAllowListedAsync(ipAddress, ct))
            {
                return SecurityGateResult.Allow();
            }

            // Deny-list short-circuits the entire throttle. There is no "errors window" before
            // operator-listed addresses are blocked — the operator put them there for a reason
            // and the answer doesn't depend on whether they've misbehaved yet on this host.
            // Bypasses all the persisted-block timestamp logic below by returning a synthetic
            // gate result that callers can branch on (see <see cref="SecurityGateResult.Permanent"/>).
            if (await IsDenyListedAsync(ipAddress, ct))
            {
                // BlockedUntil is null because a deny-list match has no timeout to report, unlike
                // a stored block.
                return new SecurityGateResult(
                    Allowed: false,
                    BlockedUntil: null,
                    Reason: "address is on the operator blocklist",
                    Permanent: true);
            }

            // An address that does not parse as an IP makes both list checks return false, so only
            // this stored-block lookup applies to it. A block row that has expired at Now is not
            // returned, so the address passes.
            var block = await _blocks.GetActiveByIpAsync(ipAddress, Now, ct);
            return block is null ? SecurityGateResult.Allow() : SecurityGateResult.Block(block);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[Security] block check failed for {Ip} — allowing (fail-open)",
                ipAddress);
            // Whichever lookup throws, the answer is Allow, so neither list nor stored block
            // applies until the stores respond again.
            return SecurityGateResult.Allow();
        }
    }

    public async Task RecordFailureAsync(
        string ipAddress,
        string? username,
        string? detail = null,
        CancellationToken ct = default)
    {
        // Unlike CheckAsync, which allows such callers, a missing address here records nothing, so
        // no trail row or streak ever exists for it.
        if (string.IsNullOrWhiteSpace(ipAddress)) return;

        // Captured once so every trail row, the window start and any block timestamps written by
        // this call share one instant.
        var now = Now;

        try
        {
            // Lazy retention sweep — keeps the trail store from growing unbounded without
            // requiring a separate scheduled job. Keyed on a cooldown so it doesn't fire
            // on every single request.
            await PruneIfNeededAsync(ct);

            // Allow-list short-circuit: the operator has decided this address is trusted,
            // meaning we still record the attempt (forensically interesting on its own) but
            // skip both the streak counter and the block escalation.
            if (await IsAllowListedAsync(ipAddress, ct))
            {
                await _events.RecordAsync(new SecurityTrailEvent
                {
                    OccurredAtUtc = now,
                    Kind = SecurityTrailKind.AllowListed,
                    IpAddress = ipAddress,
                    Username = username,
                    Detail = detail ?? "failure observed from an allowlisted address",
                }, ct);
                return;
            }

            // The failure is written before the window is read so that the count includes this
            // attempt. With the order swapped, escalation would come one failure late.
            await _events.RecordAsync(new SecurityTrailEvent
            {
                OccurredAtUtc = now,
                Kind = SecurityTrailKind.AuthFailure,
                IpAddress = ipAddress,
                Username = username,
                Detail = detail,
            }, ct);

            // Look back across the entire window — even if the current rate is below the
            // threshold we need the historical timeline for the policy to know whether the
            // CURRENT failure is "1 of N" or "the straw that broke it".
            var failures = await _events.GetFailureTimesAsync(
                ipAddress,
                username,
                now - _options.Window,
                ct);

            // The query returns only AuthFailure rows for this exact address and username pair at
            // or after now minus Window, so one address failing under different usernames builds
            // separate streaks. For example, with a 15-minute Window and now at 12:00, only
            // failures stamped 11:45 or later reach the policy.
            var decision = SecurityThrottlePolicy.Evaluate(failures, _options, now);
            if (!decision.ShouldBlock) return;

            // Either we just escalated this IP into a block, or it was already blocked and
            // we're extending the existing one by another duration.
            var existing = await _blocks.GetActiveByIpAsync(ipAddress, now, ct);
            SecurityBlock block;
            if (existing is null)
            {
                block = SecurityBlock.Create(ipAddress, Reason(username, decision.FailuresInWindow), now, decision.BlockDuration);
            }
            else
            {
                // Extend receives now plus the policy's duration, so the new end is measured from
                // this failure, not from the old expiry.
                existing.Extend(now + decision.BlockDuration);
                block = existing;
            }

            // The block is persisted before the trail row and alert, so if either of those throws
            // the block still holds and the catch below only logs.
            await _blocks.UpsertAsync(block, ct);
            await _events.RecordAsync(new SecurityTrailEvent
            {
                OccurredAtUtc = now,
                Kind = SecurityTrailKind.Blocked,
                IpAddress = ipAddress,
                Username = username,
                Detail = $"blocked until {block.ExpiresAtUtc:u} (strike {block.Strikes})",
            }, ct);

            // Both new and extended blocks raise an alert, so an address that keeps failing while
            // blocked alerts each time the policy escalates.
            _notifier.AlertBlockRaised(block, username);

            _logger.LogWarning(
                "[Security] IP {Ip} blocked until {Until} (strikes: {Strikes}, failures in window: {Count}, user: {User})",
                ipAddress,
                block.ExpiresAtUtc,
                block.Strikes,
                decision.FailuresInWindow,
                username ?? "(none)");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[Security] failure recording threw for {Ip} — login proceeds unthrottled",
                ipAddress);
        }
    }

    public async Task RecordSuccessAsync(string ipAddress, string? username, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ipAddress)) return;

        try
        {
            // Deletes every AuthFailure row for this exact pair regardless of age, so the next
            // failure counts from one. The same address under other usernames keeps its streaks.
            await _events.ClearFailureStreakAsync(ipAddress, username, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[Security] streak clear failed for {Ip} — non-fatal",
                ipAddress);
        }
    }

    private async Task<bool> IsAllowListedAsync(string ipAddress, CancellationToken ct)
    {
        // An address that does not parse can never match a range, so it is treated as not
        // allow-listed and goes through the normal streak.
        if (!IPAddress.TryParse(ipAddress, out var address)) return false;

        // The whole list is read on every call and scanned in order. The first containing range
        // wins, and the other two tuple parts are ignored.
        var ranges = await _allowList.ListAsync(ct);
        foreach (var (range, _, _) in ranges)
        {
            if (range.Contains(address)) return true;
        }

        return false;
    }

    private async Task<bool> IsDenyListedAsync(string ipAddress, CancellationToken ct)
    {
        // As with the allow-list, an unparseable address is never deny-listed, and entries are
        // scanned until one range contains the address.
        if (!IPAddress.TryParse(ipAddress, out var address)) return false;

        var entries = await _denyList.ListAsync(ct);
        foreach (var entry in entries)
        {
            if (entry.Range.Contains(address)) return true;
        }

        return false;
    }

    private async Task PruneIfNeededAsync(CancellationToken ct)
    {
        // Example: after a sweep at 10:00, a failure at 09:59 the next day is inside the 24-hour
        // cooldown and skips, while one at 10:00 sweeps again.
        if (Now - _lastPruneUtc < PruneCooldown) return;
        // The stamp is set before the delete runs, so a delete that throws is not retried until
        // the cooldown passes.
        _lastPruneUtc = Now;

        // 30 days of forensic history is more than any plausible "how did they get in"
        // question will need, and small enough that the table stays trivially queryable.
        await _events.DeleteOldAsync(RetentionWindow, ct);
    }

    /// <summary>
    /// Every window, block time and cooldown here reads the injected TimeProvider, so substituting
    /// it controls all of them.
    /// </summary>
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Example: username "admin" with 5 failures gives "5 failed logins for 'admin' in the throttle
    /// window".
    /// </summary>
    private static string Reason(string? username, int failures) =>
        username is null
            ? $"{failures} failed logins in the throttle window"
            : $"{failures} failed logins for '{username}' in the throttle window";

    /// <summary>
    /// Only RecordFailureAsync triggers a sweep, so an instance that records no failures never
    /// prunes.
    /// </summary>
    private static readonly TimeSpan PruneCooldown = TimeSpan.FromHours(24);

    private static readonly TimeSpan RetentionWindow = TimeSpan.FromDays(30);
}
