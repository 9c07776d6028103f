/*
 * Turns an instance's orphan flag, desired state, container state and health into the dashboard
 * label, checking them in that order. Each earlier check takes precedence over the ones after it.
 */

namespace MelneVex.Platform.Services.Domain;

public static class InstanceStatusCalculator
{
    public static string ComputeDisplayStatus(InstanceState s)
    {
        // An orphan is labelled "Orphan" whatever its desired state or container state.
        if (s.IsOrphan) return "Orphan";
        switch (s.Desired)
        {
            case InstanceDesiredState.Uninstalling:
                return "Removing…";
            // Case order matters here. The guarded Deploying case must come before the plain one,
            // so the label reads "Deploying…" until the container runs and "Starting…" after.
            case InstanceDesiredState.Deploying when !s.ContainerRunning:
                return "Deploying…";
            case InstanceDesiredState.Deploying:
                return "Starting…";
            // Unknown counts as removed only while the container is stopped. A running Unknown
            // instance falls through to the health label.
            case InstanceDesiredState.Unknown when !s.ContainerRunning:
            case InstanceDesiredState.Removed:
                return "Removed";
        }
        // Deployed and any other unlisted desired state end here. A running container shows its
        // health label and a stopped one shows "Stopped".
        return s.ContainerRunning ? HealthLabel(s.Health) : "Stopped";
    }

    /// <summary>
    /// Any health value not listed, including one outside the named values, is shown as "Running".
    /// </summary>
    private static string HealthLabel(InstanceHealthState health) => health switch
    {
        InstanceHealthState.Healthy => "Running",
        InstanceHealthState.Degraded => "Degraded",
        InstanceHealthState.StuckStarting => "Stuck starting",
        InstanceHealthState.CrashLooping => "Crash looping",
        InstanceHealthState.Down => "Down",
        _ => "Running",
    };
}
