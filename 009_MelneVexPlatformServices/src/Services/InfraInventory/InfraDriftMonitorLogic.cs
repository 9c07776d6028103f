/*
 * Decides, from two consecutive passes, which drift and path-failure alerts start and which end,
 * and turns a service's probe results into an operator message. EvaluateTransitions compares sets
 * by signature key or by path key, so the fire-once behaviour holds only when its "previous"
 * inputs are exactly the "current" inputs of the pass before. PathFailureKeys builds the
 * service|pathKind strings that EvaluateTransitions compares, using the same Host and Container
 * constants that DescribePathFailure looks up. The records after the class carry the expected and
 * actual inventory, the probe results and the persisted report.
 */
namespace MelneVex.Platform.Services.Services.InfraInventory;

/// <summary>
/// Pure transition logic for the drifted-service monitor. Split out from the hosted
/// service so the fire-once-per-transition semantics are unit-testable without timers,
/// the database, or a server.
/// </summary>
public static class InfraDriftMonitorLogic
{
    /// <summary>
    /// Decide which drift rows fire their alert THIS pass, plus drift rows/path
    /// failures that have ended (clear + log only).
    /// <para>
    /// A row fires only when it is <see cref="InfraDriftKind.Missing"/> now AND its
    /// signature was not already missing last pass. The signature captures the concrete
    /// state ("missing volume + missing network"), so the monitor re-arms if the service
    /// finishes booting and THEN loses something new; while it stays broken in the
    /// same way it never refires. Previously missing rows whose signature is no longer
    /// missing go to the cleared list.
    /// </para>
    /// </summary>
    public static InfraDriftDecision EvaluateTransitions(
        IEnumerable<InfraDriftSignature> previousMissing,
        IEnumerable<InfraDriftSignature> currentMissing,
        IEnumerable<string> previousPathFailures,
        IEnumerable<string> currentPathFailures)
    {
        // Fire only where the signature is new this pass: a drifted state that was
        // already missing last pass under the same signature has already fired.
        var previous = previousMissing
            .Where(s => s.Drift == InfraDriftKind.Missing)
            .Select(s => s.Key)
            .ToHashSet();
        // The list is built once because it is read twice, for toFire and for currentKeys; for
        // example, previous {A} and current {A, B} fires only B.
        var currentList = currentMissing
            .Where(s => s.Drift == InfraDriftKind.Missing).ToList();
        // Two current signatures with the same new key both land in toFire, since duplicates are
        // not collapsed here.
        var toFire = currentList.Where(s => !previous.Contains(s.Key)).ToList();

        // Drift entries that ended this pass: previously drifted, now gone from the
        // missing set.
        var currentKeys = currentList.Select(s => s.Key).ToHashSet();
        // Entries are taken from previousMissing as passed in, so any previous entry whose key is
        // absent from the current missing keys is cleared, whatever its Drift value.
        var cleared = previousMissing
            .Where(s => !currentKeys.Contains(s.Key)).ToList();

        // Path failures reuse the same rule, keyed by service+path so a
        // host-forward failure and a container-network failure fire independently.
        var previousPaths = previousPathFailures.ToHashSet();
        var currentPaths = currentPathFailures.ToList();
        // Keys are compared as exact strings: previous {"db|host"} with current {"db|host",
        // "db|container"} fires only "db|container".
        var firePaths = currentPaths.Where(p => !previousPaths.Contains(p)).ToList();
        var currentPathKeys = currentPaths.ToHashSet();
        // If the next pass reports no failures, both "db|host" and "db|container" move to the
        // cleared list.
        var clearedPaths = previousPathFailures.Where(p => !currentPathKeys.Contains(p)).ToList();

        // All-empty inputs yield four empty lists, so nothing fires or clears.
        return new InfraDriftDecision(toFire, cleared, firePaths, clearedPaths);
    }

    /// <summary>
    /// Describe a path-probe failure set in operator terms: which path(s) are dead and
    /// what that means. A host-forward failure means apps are degraded locally; a
    /// container-network failure means even platform uploads are broken.
    /// </summary>
    public static string DescribePathFailure(IReadOnlyList<InfraPathProbe> probes)
    {
        // Only the first probe of each kind counts, and a kind with no probe reads as failed
        // because of the null fallback below.
        var host = probes.FirstOrDefault(p => p.PathKind == InfraPathProbe.Host);
        var container = probes.FirstOrDefault(p => p.PathKind == InfraPathProbe.Container);
        // For example, a list holding only an Ok container probe gives hostOk false and
        // containerOk true, which selects the first message.
        bool hostOk = host?.Ok ?? false;
        bool containerOk = container?.Ok ?? false;

        if (!hostOk && containerOk)
            return "the published host forward is dead (the container itself is "
                 + "reachable) — 'Repair port forwards' or a restart rebuilds it";
        // This branch is also what an empty probe list produces, because both paths default to
        // failed.
        if (!hostOk && !containerOk)
            return "unreachable from both the host and the container network — "
                 + "the server itself is down";
        if (hostOk && !containerOk)
            return "the podman-network address is unreachable while the host path "
                 + "works — apps are degraded but platform uploads still work";
        // Reached only when both a host and a container probe exist and the first of each is Ok.
        return "reachable";
    }

    /// <summary>True when at least one probed path for the service failed.</summary>
    public static bool HasPathFailure(IReadOnlyList<InfraPathProbe> probes)
        => probes.Any(p => !p.Ok);

    /// <summary>State-free signature keys for a service's failed paths.</summary>
    public static IEnumerable<string> PathFailureKeys(string service, IReadOnlyList<InfraPathProbe> probes)
        => probes.Where(p => !p.Ok).Select(p => $"{service}|{p.PathKind}");
}

/// <summary>One named resource the platform expects a service to have (or what is there).</summary>
public sealed record InfraInventoryItem(string Name, string Kind);

/// <summary>
/// One result of the continuous deep network probe. <see cref="PathKind"/> is
/// <see cref="Host"/> (the published host forward) or <see cref="Container"/> (the
/// podman-network address other containers reach the server at).
/// </summary>
public sealed record InfraPathProbe(string PathKind, bool Ok, string Detail, int LatencyMs)
{
    /// <summary>The published host-forward path, <c>http://localhost:port</c>.</summary>
    public const string Host = "host";

    /// <summary>The podman-network path, <c>http://service:port</c>.</summary>
    public const string Container = "container";
}

/// <summary>
/// Comparison of one service's EXPECTED volumes/networks (from its install spec) to
/// what <c>podman volume/network ls</c> actually shows. <see cref="Probes"/> carries
/// the continuous deep network-path probe results. <see cref="Error"/> is set when the
/// inventory could not be collected (no spec, or a podman error).
/// </summary>
public sealed record InfraServiceInventory(
    string Service,
    IReadOnlyList<InfraInventoryItem> Expected,
    IReadOnlyList<InfraInventoryItem> Actual,
    IReadOnlyList<InfraPathProbe> Probes,
    string? Error);

/// <summary>
/// Integration-credential health for one install, folded into the infrastructure
/// report so an app whose bring-up is failing also shows up as a drift row + the
/// timeboxed alert, not just on the app's own page.
/// <see cref="Services"/> holds the credential health rows that belong to the app.
/// </summary>
public sealed record AppSliceHealth(
    string AppId,
    IReadOnlyList<CredentialHealth> Services,
    string? Error);

/// <summary>The full infrastructure report — persisted latest, recollected on demand.</summary>
public sealed record InfraInventoryReport(
    DateTime CollectedAt,
    IReadOnlyList<InfraServiceInventory> Services,
    IReadOnlyList<AppSliceHealth> AppSlices);

/// <summary>A drifted inventory item kept in logs after it leaves the latest snapshot.</summary>
public sealed record InfraDriftEntry(
    string Name,
    string Kind,
    InfraDriftKind Drift);
