/*
 * Prepares a compose app's named volumes before its services start by running the app's own image
 * once as root, so that content Docker seeded into a fresh volume ends up owned by the image's
 * declared user. EnsureAsync filters the mount list and reads the image's user through
 * IDockerRuntimeService. It builds a shell script with BuildChownScript, then creates, starts,
 * polls, reads logs from and force-removes a throwaway container. ShEscape and DqEscape quote
 * every path and user value placed into that script, and AppendLog attaches the container's log
 * tail to failure reasons. Every outcome, including thrown exceptions, comes back as a
 * VolumeOwnershipResult status rather than an exception.
 */
using MelneVex.Platform.Services.Container;
using MelneVex.Platform.Services.AppStore;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// One-shot ephemeral init container that pre-creates and chowns a compose's
/// named volumes to the IMAGE's declared USER, before any app service starts.
///
/// Why: Docker populates a FRESH named volume from the IMAGE's own
/// content, and that content is owned by whatever the image shipped with
/// (commonly root, because upstream builds don't bother with a USER/chown).
/// An app that runs as a NON-root declared user then cannot use the
/// preseeded named volume, even though that volume is correctly wired.
/// The symptom is a cryptic container-start failure with no obvious cause.
/// This initializer is the platform-level cure for that bug class.
///
/// Decision tree:
///   1. No named volumes in the spec? Skip — bind-mounted apps don't need
///      this AND we don't want to create empty volumes the compose doesn't
///      even use.
///   2. Image's <c>config.User</c> is empty or root/0? Skip — chowning to
///      root is a no-op at best, masks misconfiguration at worst.
///   3. Otherwise: run the image itself ephemerally as root with all named
///      volumes mounted at their target paths, touch a sentinel in each,
///      apply <c>chown -R &lt;user-string&gt;</c>, verify the ownership, EXIT.
///
/// Crash safety: an exception from Docker is logged at WARN and we return
/// <c>Exception</c>; the install continues. The platform's responsibility
/// is "best effort volume prep"; an init container failure should never
/// brick a fresh install — the operator gets a clearer error inside the
/// app's own service instead.
///
/// Idempotency: each invocation creates a fresh disposable container, which
/// is force-removed once it has exited (or timed out). On retry the chown
/// re-runs and produces the same state.
/// </summary>
public sealed class VolumeOwnershipInitializer
{
    /// <summary>
    /// Engine access for the image inspect and for the init container's create, start, inspect, log
    /// read and removal; every Docker step in EnsureAsync goes through it.
    /// </summary>
    private readonly IDockerRuntimeService _docker;
    private readonly ILogger<VolumeOwnershipInitializer> _logger;

    public VolumeOwnershipInitializer(
        IDockerRuntimeService docker,
        ILogger<VolumeOwnershipInitializer> logger)
    {
        _docker = docker;
        _logger = logger;
    }

    /// <summary>
    /// Returns the outcome. Callers render a distinct user-facing reason per
    /// <see cref="VolumeOwnershipStatus"/> instead of a generic "Ok=false"
    /// string. Will never throw under normal failure conditions — caller
    /// continues regardless so a chown snag does not block install.
    /// </summary>
    public async Task<VolumeOwnershipResult> EnsureAsync(
        string image, IReadOnlyList<string> namedVolumes, CancellationToken ct = default)
    {
        // The whole sequence sits in one try, so any thrown error ends as the Exception status
        // instead of reaching the install. That includes cancellation of ct during Task.Delay or a
        // Docker call.
        try
        {
            // Only entries containing ':' count, in the form volume:/target; blank entries and
            // bare names are dropped. For example, ["data:/var/lib/app", "", "cache"] leaves only
            // "data:/var/lib/app".
            var mounts = namedVolumes.Where(v => !string.IsNullOrWhiteSpace(v) && v.Contains(':')).ToList();
            if (mounts.Count == 0)
            {
                // Returned before any Docker call, so an app with only bind mounts or no volumes
                // never reaches the engine here.
                return new(VolumeOwnershipStatus.SkippedNoVolumes, null, mounts);
            }

            // Base image's config.User is the cheapest authoritative source for the
            // volume's expected owner. A root or empty user means there is nothing to do.
            var img = await _docker.InspectImageAsync(image, ct);
            // A null inspect result gives a null user, which takes the skip branch below with its
            // own reason text.
            var user = img?.User;
            // Only the exact strings root and 0 are treated as root; any other non-blank value,
            // such as 1000 or app, goes on to the init container.
            if (string.IsNullOrWhiteSpace(user) || user == "root" || user == "0")
            {
                return new(VolumeOwnershipStatus.SkippedRootUser, user,
                    mounts, img == null ? "image inspect returned null" : "image USER is root/empty");
            }

            // The image's entrypoint is replaced by sh -c, so its normal start command never runs
            // and the whole generated script is the single argument to sh. Running as root lets
            // chown work on root-owned content. Restart policy no lets it exit once and stay
            // exited. The name is melnevex-volinit- plus the first 8 hex digits of a new GUID, so
            // each run gets a distinct name.
            var spec = new DockerContainerSpec
            {
                Name = "melnevex-volinit-" + Guid.NewGuid().ToString("N")[..8],
                Image = image,
                Entrypoint = new[] { "sh", "-c" },
                Command = new[] { BuildChownScript(user, mounts) },
                User = "root",
                NamedVolumes = mounts,
                Labels = new Dictionary<string, string> { ["melnevex.init"] = "volume-ownership" },
                RestartPolicy = "no"
            };

            // A failed create returns before any start, so there is no container id to clean up.
            var create = await _docker.CreateContainerAsync(spec, ct);
            if (!create.Success)
            {
                var reason = "create failed: " + (create.Diagnostic ?? "(no diagnostic)");
                _logger.LogWarning(
                    "[VolumeOwnershipInitializer] {Reason} for {Image}",
                    reason, image);
                return new(VolumeOwnershipStatus.CreateFailed, user, mounts, reason);
            }

            await _docker.StartContainerAsync(create.ContainerId, ct);

            // Inspect with a bounded wait: poll every 400ms for at most 30s so a
            // container that never exits cannot hang the install.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            // Holds the last inspect result. After the loop, null means vanished, State running
            // means timeout, and otherwise the exit code decides.
            DockerContainerInspect? insp = null;
            // The delay comes before each inspect, so the first check happens after about 400 ms
            // and at most 75 checks fit into the 30 s window (30000 / 400).
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(400, ct);
                insp = await _docker.InspectContainerAsync(create.ContainerId, ct);
                // Container gone or no longer running → stop polling.
                if (insp == null || !string.Equals(insp.State, "running", StringComparison.OrdinalIgnoreCase))
                    break;
            }

            // Capture logs BEFORE Remove. Cap at 50 lines.
            string? initLog = null;
            // Logs are read while the container still exists, because force-removal below discards
            // them; 50 lines is enough for the head that AppendLog keeps.
            try { initLog = await _docker.GetContainerLogsAsync(create.ContainerId, 50, ct); }
            catch { /* best-effort; never propagate from log read */ }

            // force true also removes a container still running after the 30 s wait. removeVolumes
            // is false, so the prepared volumes are not part of the removal request. A failed
            // removal is only logged at debug level, and the outcome is still decided from insp.
            try { await _docker.RemoveContainerAsync(create.ContainerId, force: true, removeVolumes: false, ct); }
            catch (Exception ex)
            {
                _logger.LogDebug(ex,
                    "[VolumeOwnershipInitializer] failed to remove init container {Id} (non-fatal)",
                    create.ContainerId);
            }

            if (insp == null)
            {
                _logger.LogWarning("[VolumeOwnershipInitializer] {Reason} for {Image}",
                    "init container disappeared before exit (inspected as null)", image);
                return new(VolumeOwnershipStatus.Vanished, user, mounts,
                    AppendLog("init container disappeared before exit (inspected as null)", initLog));
            }
            if (string.Equals(insp.State, "running", StringComparison.OrdinalIgnoreCase))
            {
                var reason = $"init container did not exit within {30}s";
                _logger.LogWarning(
                    "[VolumeOwnershipInitializer] {Reason} for {Image} (user {User})",
                    reason, image, user);
                return new(VolumeOwnershipStatus.Timeout, user, mounts,
                    AppendLog(reason, initLog));
            }
            if (insp.ExitCode != 0)
            {
                // Distinguish the script's own verification failure (exit 2, the
                // ownership check in BuildChownScript) from a generic chown failure.
                // Both are non-fatal — install continues — but they point at different
                // upstream problems and the operator deserves to know which one happened.
                var exitStatus = insp.ExitCode == 2
                    ? VolumeOwnershipStatus.VerificationFailed
                    : VolumeOwnershipStatus.ChownFailed;
                // Reason example: "init container exited 2 (VerificationFailed)", followed by the
                // trimmed init log when one was read.
                var reason = $"init container exited {insp.ExitCode} ({exitStatus})";
                _logger.LogWarning(
                    "[VolumeOwnershipInitializer] {Reason} for {Image} (user {User})",
                    reason, image, user);
                return new(exitStatus, user, mounts,
                    AppendLog(reason, initLog));
            }

            _logger.LogInformation(
                "[VolumeOwnershipInitializer] volume ownership applied for {Image} (user {User}, {Count} mount(s))",
                image, user, mounts.Count);
            // Exit code 0 means the script reached its final echo without any ownership check
            // exiting 2; Applied carries no reason text.
            return new(VolumeOwnershipStatus.Applied, user, mounts);
        }
        catch (Exception ex)
        {
            // The reason is the exception type name and its message. User is null and the
            // unfiltered namedVolumes list is returned, because the failure may have happened
            // before the mounts or the user were known.
            var reason = "exception: " + ex.GetType().Name + ": " + ex.Message;
            _logger.LogWarning(ex,
                "[VolumeOwnershipInitializer] {Reason} for {Image} (install continues)",
                reason, image);
            return new(VolumeOwnershipStatus.Exception, null, namedVolumes, reason);
        }
    }

    /// <summary>
    /// Append captured init-container log to a Reason string. Truncates to
    /// 800 chars to keep the install log readable; preserves the head because
    /// it's the error line in nearly all observed cases.
    /// </summary>
    private static string AppendLog(string reason, string? log)
    {
        // A blank or missing log leaves the reason unchanged, so no empty "init log:" line
        // appears.
        if (string.IsNullOrWhiteSpace(log)) return reason;
        var trimmed = log.Trim();
        // Keeps the first 800 characters of the trimmed log and marks the cut with an ellipsis. A
        // 1200-character log becomes 800 characters plus the mark, and an 800-character log is
        // kept whole.
        if (trimmed.Length > 800) trimmed = trimmed.Substring(0, 800) + "…";
        return reason + "\ninit log: " + trimmed;
    }
    /// <summary>
    /// Build the shell snippet: touch a sentinel in each named volume TARGET
    /// path, chown every target to the user, then verify the ownership.
    /// A numeric user string is used as-is; a symbolic one is resolved to
    /// numeric uid/gid via `id`.
    ///
    /// Targets are the part after the first ':' of each mount. Deduplicates
    /// because compose may legitimately bind multiple services to the same volume.
    /// </summary>
    private static string BuildChownScript(string user, IReadOnlyList<string> mounts)
    {
        // Targets only (drop host:/target) and dedupe.
        var targets = mounts
            .Select(m => m[(m.IndexOf(':') + 1)..])
            .Distinct()
            .ToList();

        // Each target is single-quoted, so paths with spaces or quotes stay one shell argument.
        // For example, ["data:/srv/a", "logs:/srv/a"] dedupes to the single target '/srv/a'.
        var targetList = string.Join(" ", targets.Select(ShEscape));

        // The user string may be numeric (uid:gid) or symbolic (user:group or
        // a single name). Numeric input is used directly; symbolic input is
        // resolved via `id`.
        var parts = user.Split(':');
        // For user 1000:1001, part0 is 1000 and part1 is 1001; for user 1000 alone, both are 1000.
        var part0 = parts[0];
        var part1 = parts.Length > 1 ? parts[1] : parts[0];
        // Only part0 decides numeric mode: it must be non-empty and all ASCII digits. So app:staff
        // is symbolic, and in symbolic mode part1 is ignored; the group comes from id -g of the
        // user name.
        var numericInput = part0.Length > 0 && part0.All(char.IsAsciiDigit);

        // Numeric example for 1000:1001 and target /data gives chown -R 1000:'1001' '/data'.
        // Symbolic example for app gives u=$(id -u 'app'); g=$(id -g 'app'); chown -R $u:$g
        // '/data', so the ids are looked up in the image's own user database.
        var chownExpr = numericInput
            ? $"chown -R {part0}:{ShEscape(part1)} {targetList}"
            : $"u=$(id -u {ShEscape(part0)}); g=$(id -g {ShEscape(part0)}); chown -R $u:$g {targetList}";

        // Pre-create a sentinel (.melnevex-ownership-init) inside each target so the
        // verification below always has at least one child to check.
        var sentinelNames = targets.Select(p => ShEscape(p + "/.melnevex-ownership-init")).ToList();
        // All sentinel paths go to one touch call, for example touch
        // '/data/.melnevex-ownership-init'. The file is created as root and is then covered by the
        // recursive chown.
        var sentinelExpr = string.Join(" ", sentinelNames);

        // Verification: every target must end up owned by the expected uid:gid.
        // For numeric input we check <user> (uid:gid pair) directly. For symbolic
        // input we resolve via id first and compare to <uid>:<gid>. This catches
        // the rare container-runtime quirk where chown ran without permission
        // and silently returned 0.
        var expectedExpr = numericInput ? part0 + ":" + DqEscape(part1) : "$u:$g";

        // Check each target and its first-level children (plus the sentinel)
        // against the expected owner; any mismatch exits 2.
        var childExpr = string.Join("; ", targets.Select(p =>
            "a=$(stat -c '%u:%g' " + ShEscape(p) + "); " +
            "[ \"$a\" = \"" + expectedExpr + "\" ] || { echo \"ownership verification FAILED at " + DqEscape(p) + ": actual=$a expected=" + expectedExpr + "\" >&2; exit 2; }; " +
            "for f in " + ShEscape(p) + "/* " + ShEscape(p) + "/.melnevex-ownership-init; do " +
            "[ -e \"$f\" ] || continue; " +
            "c=$(stat -c '%u:%g' \"$f\"); " +
            "[ \"$c\" = \"" + expectedExpr + "\" ] || { echo \"ownership verification FAILED at child $f: actual=$c expected=" + expectedExpr + "\" >&2; exit 2; }; " +
            "done"));

        // Steps run in the order touch, chown, checks, final echo, joined with ';' so a failing
        // touch or chown does not stop later steps; the checks then catch a wrong owner and exit
        // 2. Touch must come before chown so the sentinel is owned by the target user when
        // checked. In each check, the for glob covers non-hidden first-level entries plus the
        // sentinel, and [ -e ] skips a pattern that matched nothing.
        return $"touch {sentinelExpr}; {chownExpr}; {childExpr}; echo 'volume ownership verified'";
    }

    /// <summary>
    /// Tiny POSIX-shell single-quote escape — wraps the string in single
    /// quotes, and any internal single-quote becomes <c>'\''</c>. This is
    /// safe for any non-NUL input. We apply it ONCE at the boundary; never
    /// double-escape (a value already wrapped in quotes would be emitted as
    /// <c>'\''</c> followed by literal quote chars, breaking the snippet).
    /// </summary>
    private static string ShEscape(string s) => "'" + s.Replace("'", "'\\''") + "'";

    /// <summary>
    /// Escapes a value for use inside a double-quoted POSIX-shell string so it
    /// is taken literally (no expansion or command substitution).
    /// </summary>
    private static string DqEscape(string s) =>
        s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
}
