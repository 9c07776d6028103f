/*
 * Turns a sequence of per-pass container observations into one health state per app instance, and
 * turns probe text plus an exit code into a failure code. Observe stores the observation and
 * counts a restart whenever the container's start time moves from one known value to another. It
 * then drops restarts older than the window and picks a verdict in priority order: not running,
 * then crash-looping, then probe failing, then healthy. Callers read CurrentState, LastReason and
 * the counters after each call, while ClassifyReason is static and keeps no state.
 */
using MelneVex.Platform.Services.Domain;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Pure, per-instance health state machine. Fed one HealthObservation per
/// 15 s reconcile pass; holds restart counts and timing. Deterministic
/// given the same observation sequence, so it is unit-testable with a
/// fake clock and zero I/O.
/// </summary>
public sealed class InstanceHealthTracker
{
    /// <summary>
    /// A restart stays counted while its age is at most five minutes, because the prune below uses
    /// a strict greater-than.
    /// </summary>
    private static readonly TimeSpan RestartWindow = TimeSpan.FromMinutes(5);
    /// <summary>
    /// While the probe fails, less time than this since the container started gives Degraded; this
    /// much or more gives StuckStarting.
    /// </summary>
    private static readonly TimeSpan StuckAfter = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Three counted restarts make a running container CrashLooping.
    /// </summary>
    private const int RestartThreshold = 3;

    /// <summary>
    /// Timestamps are enqueued in call order, so the oldest is always at the front and the prune
    /// loop can stop at the first one still inside the window.
    /// </summary>
    private readonly Queue<DateTime> _restartEvents = [];

    public InstanceHealthState CurrentState { get; private set; }
    public int RestartCountInWindow => _restartEvents.Count;
    public DateTimeOffset? LastStartedAt { get; private set; }
    public string? LastReason { get; private set; }
    public HealthObservation LastObservation { get; private set; }

    public void Observe(HealthObservation o, DateTime utcNow)
    {
        LastObservation = o;

        // A new StartedAt (non-null) vs a previously non-null one = restart.
        if (o.StartedAt != LastStartedAt)
        {
            // Only a change between two non-null start times counts: null→T1 is not a restart,
            // T1→T2 is, T2→null is not, and null→T3 is not either, because the null was stored.
            if (LastStartedAt is not null && o.StartedAt is not null)
                _restartEvents.Enqueue(utcNow);
            LastStartedAt = o.StartedAt;
        }

        // Pruning runs on every call, so the count decays even with no new restarts; restarts at
        // minutes 0, 1 and 2 keep CrashLooping until an observation after minute 5 drops the first
        // one.
        while (_restartEvents.Count > 0 && utcNow - _restartEvents.Peek() > RestartWindow)
            _restartEvents.Dequeue();

        (InstanceHealthState State, string? Reason) verdict;

        // Not running wins over everything else, so a stopped container is Down even when its
        // restart count has reached the threshold.
        if (!o.Running)
        {
            verdict = (InstanceHealthState.Down,
                       o.ExitCode is int code ? $"container exited (code {code})" : "container not running");
        }
        else if (_restartEvents.Count >= RestartThreshold)
        {
            verdict = (InstanceHealthState.CrashLooping,
                       $"{_restartEvents.Count} restarts in the last {(int)RestartWindow.TotalMinutes} minutes");
        }
        else if (!o.ProbeOk)
        {
            // With no start time the elapsed time is zero, so a failing probe is always Degraded;
            // a container started 90 s ago gives Degraded, one started 150 s ago gives
            // StuckStarting.
            var elapsed = o.StartedAt is { } s ? utcNow - s.UtcDateTime : TimeSpan.Zero;
            verdict = elapsed < StuckAfter
                ? (InstanceHealthState.Degraded, o.ProbeDetail ?? "health probe failing")
                : (InstanceHealthState.StuckStarting, o.ProbeDetail ?? "health probe failing");
        }
        else
        {
            verdict = (InstanceHealthState.Healthy, null);
        }

        // LastReason is only replaced on a state change, so a container that stays Down keeps the
        // reason text from when it first went Down.
        if (verdict.State != CurrentState)
        {
            CurrentState = verdict.State;
            LastReason = verdict.Reason;
        }
    }

    /// <summary>
    /// Stable failure code for an incident or crash-loop, derived from the
    /// last observed exit code plus any probe detail.
    /// </summary>
    public static string ClassifyReason(int? exitCode, string? healthStatus, string? probeDetail)
    {
        // Both texts are joined so each marker is found anywhere in either one; a null part
        // becomes empty.
        var haystack = $"{probeDetail} {healthStatus}";
        // Text markers are checked before exit codes, so a credential message with exit 137 still
        // yields INFRA_CREDENTIAL; among the marker groups the first match wins, so text holding
        // both "permission denied" and "connection refused" gives PERMISSION.
        if (haystack.Contains("WRONGPASS", StringComparison.OrdinalIgnoreCase)
            || haystack.Contains("authentication failure", StringComparison.OrdinalIgnoreCase)
            || haystack.Contains("invalid username-password", StringComparison.OrdinalIgnoreCase))
            return "INFRA_CREDENTIAL";
        if (haystack.Contains("permission denied", StringComparison.OrdinalIgnoreCase)
            || haystack.Contains("access to the path", StringComparison.OrdinalIgnoreCase))
            return "PERMISSION";
        if (haystack.Contains("connection refused", StringComparison.OrdinalIgnoreCase)
            || haystack.Contains("unable to connect", StringComparison.OrdinalIgnoreCase)
            || haystack.Contains("no connection became available", StringComparison.OrdinalIgnoreCase))
            return "INFRA_UNREACHABLE";

        if (exitCode == 137) return "RESOURCE_LIMIT";                 // SIGKILL: OOM or killed
        if (exitCode is 134 or 139) return "IMAGE_FAULT";             // SIGABRT / SIGSEGV

        return exitCode switch
        {
            null or 0 or 143 => "UNKNOWN",   // no exit code, or clean/SIGTERM exit with no other signal
            _ => "APP_EXIT",
        };
    }
}
