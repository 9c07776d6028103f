/*
 * Turns each instance's health snapshot into alerts by comparing it with what has already been
 * raised for that instance. Evaluate walks the entries in order and looks up, or creates, a
 * RuleState for each instance id. It then closes an open alert, raises a first alert, escalates
 * one, or does nothing; BuildAlert formats the title and the markdown body. Because this state
 * lives on the evaluator, the same evaluator must be reused across rounds for each fault to alert
 * only once.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Platform.Services.Domain;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// A health alert to publish, or a resolution to close one that was previously raised.
/// </summary>
/// <param name="InstanceId">The instance the alert is about.</param>
/// <param name="Title">Short human-readable summary, e.g. "Instance crash-looping: 12".</param>
/// <param name="Message">
/// Longer body (markdown) with the actionable detail an admin needs — reason, restart count,
/// exit code, the probe detail.
/// </param>
/// <param name="Resolved">
/// True when this is the all-clear for an earlier alert, rather than a new one.
/// </param>
/// <param name="Severity">How loudly to raise the notification.</param>
public sealed record InstanceHealthAlert(
    string InstanceId,
    string Title,
    string Message,
    bool Resolved,
    OpsAlertSeverity Severity);

/// <summary>
/// Turns a health snapshot into the alerts an operator should see, and the all-clears when a
/// previously raised alert no longer applies.
///
/// Rule state is kept per instance id on this evaluator.
///
/// Rules (edge-triggered, so each transition alerts once):
/// <list type="bullet">
///   <item>Stuck starting → warning; crash-looping and down → higher severities.</item>
///   <item>An already alerted instance is only raised again when its severity goes up.</item>
///   <item>Recovery to healthy closes an open alert; stopping on purpose closes it too.</item>
/// </list>
/// </summary>
public sealed class InstanceHealthAlertEvaluator
{
    /// <summary>
    /// Keys ignore case, so "Abc" and "abc" share one entry; entries are added when an id is first
    /// seen and are never removed here.
    /// </summary>
    private readonly Dictionary<string, RuleState> _states = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only these three states can raise an alert; any other state maps to null, which Evaluate
    /// treats as nothing to raise.
    /// </summary>
    public static OpsAlertSeverity? SeverityFor(InstanceHealthState state) => state switch
    {
        InstanceHealthState.StuckStarting => OpsAlertSeverity.Warning,
        InstanceHealthState.CrashLooping => OpsAlertSeverity.Error,
        InstanceHealthState.Down => OpsAlertSeverity.Critical,
        _ => null,
    };

    public IReadOnlyList<InstanceHealthAlert> Evaluate(IReadOnlyList<InstanceHealthEntry> entries)
    {
        var alerts = new List<InstanceHealthAlert>();
        // A null list returns an empty result and leaves all rule state untouched.
        if (entries is null) return alerts;

        foreach (var entry in entries)
        {
            if (string.IsNullOrWhiteSpace(entry.InstanceId)) continue;

            var snapshot = entry.Snapshot;
            // The entry is fetched before the stopped check, so a first-seen instance gets an
            // entry even when no alert results.
            var state = State(entry.InstanceId);

            if (snapshot.StoppedIntent)
            {
                // Stopped on purpose: close any open alert, but never raise one.
                if (state.Alerted)
                {
                    // Resetting to Info (the lowest) means a fault after a restart is raised as a fresh alert
                    // rather than compared with the old severity.
                    state.Alerted = false;
                    state.AlertedSeverity = OpsAlertSeverity.Info;
                    alerts.Add(new InstanceHealthAlert(
                        entry.InstanceId,
                        $"Instance stopped by operator: {entry.InstanceId}",
                        "The instance was stopped on purpose, so the earlier health alert for it is closed. No action needed.",
                        Resolved: true,
                        OpsAlertSeverity.Info));
                }
                continue;
            }

            var wanted = SeverityFor(snapshot.State);
            if (wanted is null)
            {
                // Nothing alert-worthy; close an open alert once the instance is healthy.
                if (state.Alerted && snapshot.State == InstanceHealthState.Healthy)
                {
                    // Only Healthy closes the alert; any other state that maps to null leaves the
                    // alert and its stored severity as they are.
                    state.Alerted = false;
                    state.AlertedSeverity = OpsAlertSeverity.Info;
                    alerts.Add(new InstanceHealthAlert(
                        entry.InstanceId,
                        $"Instance recovered: {entry.InstanceId}",
                        "The instance is passing its health probe again.",
                        Resolved: true,
                        OpsAlertSeverity.Success));
                }
                continue;
            }

            var severity = wanted.Value;
            // StuckStarting seen on two rounds in a row raises one Warning on the first round and
            // nothing on the second, because the stored severity already equals the wanted one.
            if (!state.Alerted)
            {
                state.Alerted = true;
                state.AlertedSeverity = severity;
                alerts.Add(BuildAlert(entry.InstanceId, snapshot, severity));
            }
            else if (severity > state.AlertedSeverity)
            {
                // Same fault, now worse — escalate rather than repeat at the same level.
                state.AlertedSeverity = severity;
                // The comparison uses the enum's numeric order, and a drop such as Down followed
                // by CrashLooping adds nothing and keeps the higher stored value.
                alerts.Add(BuildAlert(entry.InstanceId, snapshot, severity));
            }
        }

        return alerts;
    }

    private static InstanceHealthAlert BuildAlert(string instanceId, InstanceHealthSnapshot snapshot, OpsAlertSeverity severity)
    {
        // Evaluate calls this only for the three alerting states, so it never reaches the fallback
        // title.
        var title = snapshot.State switch
        {
            InstanceHealthState.CrashLooping => $"Instance crash-looping: {instanceId}",
            InstanceHealthState.Down => $"Instance down: {instanceId}",
            InstanceHealthState.StuckStarting => $"Instance stuck starting: {instanceId}",
            _ => $"Instance unhealthy: {instanceId}",
        };

        var observation = snapshot.LastObservation ?? default;
        // The probable cause comes from the last observation, not from the snapshot's state.
        var cause = InstanceHealthTracker.ClassifyReason(
            observation.ExitCode,
            observation.HealthStatus,
            observation.ProbeDetail);

        // A stopped container with exit code 1 and two restarts gets the bullets "2 restart(s) in
        // the last 5 min", "container not running" and "last exit code 1", after the reason if
        // there is one.
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(snapshot.Reason)) lines.Add(snapshot.Reason);
        if (snapshot.RestartCountInWindow > 0)
            lines.Add($"{snapshot.RestartCountInWindow} restart(s) in the last 5 min");
        if (!observation.Running) lines.Add("container not running");
        if (observation.ExitCode is { } code) lines.Add($"last exit code {code}");
        if (!string.IsNullOrWhiteSpace(observation.ProbeDetail))
            lines.Add($"probe: {observation.ProbeDetail}");
        if (observation.StartedAt is { } startedAt) lines.Add($"started {startedAt:u}");

        // With no detail lines the join is empty, and only the blank-line separators remain
        // between the cause and the advice.
        var message =
            "Detected by the platform's own health probe (not the container's Docker healthcheck), " +
            $"probable cause **{cause}**.\n\n" +
            string.Join("\n", lines.Select(l => $"- {l}")) +
            "\n\nCheck the instance's recent logs before restarting it — a crash loop is usually a dependency " +
            "(credentials, an unreachable service) rather than the app itself.";

        return new InstanceHealthAlert(instanceId, title, message, Resolved: false, severity);
    }

    /// <summary>
    /// The returned object is changed in place by Evaluate, and that is how state carries over from
    /// one call to the next.
    /// </summary>
    private RuleState State(string instanceId)
    {
        if (!_states.TryGetValue(instanceId, out var state))
        {
            state = new RuleState();
            _states[instanceId] = state;
        }

        return state;
    }

    private sealed class RuleState
    {
        /// <summary>
        /// Holds a meaningful value only while Alerted is true; both fields are reset together
        /// whenever an alert is closed.
        /// </summary>
        public OpsAlertSeverity AlertedSeverity;
        public bool Alerted;
    }
}
