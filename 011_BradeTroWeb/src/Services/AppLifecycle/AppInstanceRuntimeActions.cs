/*
 * Runs stop, start and restart requests for an app container and chooses one of two control paths
 * on each call. Each public action first calls ResolveTargetAsync. It inspects the container and
 * asks the app runtime whether a unit exists under the container's name. That answer decides
 * whether the app runtime or the Docker service carries out the action. When the action returns
 * without throwing and an instance id was given, RecordIntentAsync writes the stop or start intent
 * to the catalog. The class keeps no mutable state, so separate calls share only the injected
 * services.
 */
using MelneVex.Platform.Services.Container;
using MelneVex.Platform.Services.Services;

namespace BradeTro.Web.Services.AppLifecycle;

/// <summary>
/// Stop / start / restart for an installed, hub-registered app instance.
/// The container is inspected first and its name is checked for a hub
/// systemd unit via <see cref="IAppContainerRuntime.UnitExistsAsync"/>.
/// Unit-managed apps are driven through the app runtime and have their
/// <c>AutoStart</c> flag updated; apps without a unit have their container
/// driven directly through <see cref="IDockerRuntimeService"/>. Every action
/// records the user's stop/start intent in the catalog.
/// </summary>
public sealed class AppInstanceRuntimeActions
{
    /// <summary>
    /// Used only for apps that have a unit: the unit lookup, AutoStart changes, and runtime start
    /// and restart.
    /// </summary>
    private readonly IAppContainerRuntime _appRuntime;
    /// <summary>
    /// Used to inspect every container, and to act directly on containers that have no unit.
    /// </summary>
    private readonly IDockerRuntimeService _docker;
    /// <summary>
    /// Only written to, through RecordIntentAsync.
    /// </summary>
    private readonly AppCatalogService _catalog;
    private readonly Microsoft.Extensions.Logging.ILogger<AppInstanceRuntimeActions> _logger;

    public AppInstanceRuntimeActions(
        IAppContainerRuntime appRuntime,
        IDockerRuntimeService docker,
        AppCatalogService catalog,
        Microsoft.Extensions.Logging.ILogger<AppInstanceRuntimeActions> logger)
    {
        _appRuntime = appRuntime;
        _docker = docker;
        _catalog = catalog;
        _logger = logger;
    }

    /// <summary>
    /// Stops an app. Unit-managed apps have <c>AutoStart</c> switched off
    /// (<c>disable --now</c>) rather than a plain stop, so a stopped app
    /// stays stopped across reboots. With no unit the container is stopped
    /// directly, and an unconfirmed stop is reported as a failure.
    /// </summary>
    public async Task StopAsync(string containerId, string? instanceId = null,
        CancellationToken ct = default)
    {
        // Resolution runs before any action, so an unknown container id throws here and no intent
        // is recorded.
        var (name, hasUnit) = await ResolveTargetAsync(containerId, ct);

        if (hasUnit)
        {
            _logger.LogInformation(
                "[AppActions] stopping unit {Name} (disable --now — stopped stays stopped)", name);
            // On this path the AutoStart change is the only stop action issued. No separate stop
            // call is made.
            await _appRuntime.SetAutoStartAsync(name, false, ct);
        }
        else
        {
            _logger.LogInformation(
                "[AppActions] stopping container {Name} (no unit — direct docker stop)", name);
            // A false result throws, which also skips RecordIntentAsync, so the catalog keeps its
            // earlier intent.
            if (!await _docker.StopContainerAsync(containerId, 10, ct))
                throw new InvalidOperationException(
                    $"docker stop did not confirm success for {name} — the container may still be running");
        }

        // True means stopped. This line runs only if neither branch threw.
        await RecordIntentAsync(instanceId, true, ct);
    }

    /// <summary>
    /// Starts an app. Unit-managed apps get <c>SetAutoStart(true)</c> +
    /// <c>start</c> (AutoStart back to true so boot recreates it). Unit-less
    /// runtime container apps get a direct <c>docker start</c>.
    /// </summary>
    public async Task StartAsync(string containerId, string? instanceId = null,
        CancellationToken ct = default)
    {
        var (name, hasUnit) = await ResolveTargetAsync(containerId, ct);

        if (hasUnit)
        {
            // AutoStart is re-enabled before the start. If StartAsync then throws, AutoStart stays
            // true and no intent is recorded.
            await _appRuntime.SetAutoStartAsync(name, true, ct);
            await _appRuntime.StartAsync(name, ct);
        }
        else
        {
            _logger.LogInformation(
                "[AppActions] starting container {Name} (no unit — direct docker start)", name);
            // Any return value is discarded here. Only an exception prevents the intent from being
            // recorded.
            await _docker.StartContainerAsync(containerId, ct);
        }

        await RecordIntentAsync(instanceId, false, ct);
    }

    /// <summary><c>SetAutoStart(true)</c> + runtime restart for unit-managed
    /// apps; a direct container stop + start otherwise.</summary>
    public async Task RestartAsync(string containerId, string? instanceId = null,
        CancellationToken ct = default)
    {
        var (name, hasUnit) = await ResolveTargetAsync(containerId, ct);

        if (hasUnit)
        {
            await _appRuntime.SetAutoStartAsync(name, true, ct);
            await _appRuntime.RestartAsync(name, ct);
        }
        else
        {
            _logger.LogInformation(
                "[AppActions] restarting container {Name} (no unit — direct docker restart)", name);
            // Restart on this path is a stop followed by a start of the same container id. The
            // stop's result is discarded, so the start runs even when the stop returns false.
            await _docker.StopContainerAsync(containerId, 10, ct);
            await _docker.StartContainerAsync(containerId, ct);
        }

        // Restart records the same intent as start: not stopped.
        await RecordIntentAsync(instanceId, false, ct);
    }

    /// <summary>
    /// Inspects the container and decides structurally whether the app has a
    /// hub unit. Inspection is mandatory — there is no hub-runtime assumption.
    /// </summary>
    private async Task<(string Name, bool HasUnit)> ResolveTargetAsync(string containerId, CancellationToken ct)
    {
        // A null inspection result becomes an exception, so no action or intent step runs for an
        // unknown container.
        var inspect = await _docker.InspectContainerAsync(containerId, ct)
            ?? throw new InvalidOperationException($"container {containerId} not found");
        // Docker reports container names with a leading slash. For example, "/myapp" becomes
        // "myapp", the name used for the unit lookup and for every runtime call.
        var name = inspect.Name.TrimStart('/');
        var hasUnit = await _appRuntime.UnitExistsAsync(name, ct);
        return (name, hasUnit);
    }

    /// <summary>
    /// Records the user's management intent as catalog truth:
    /// <c>StoppedIntent=true</c> after a manual stop, <c>false</c> after a
    /// manual start or restart, independent of whether the container
    /// actually came back up. Best-effort: a catalog hiccup logs and is
    /// swallowed, because the container management already succeeded.
    /// </summary>
    private async Task RecordIntentAsync(string? instanceId, bool stopped, CancellationToken ct)
    {
        // Null, empty or whitespace ids give no catalog entry to update, so the method returns
        // without logging.
        if (string.IsNullOrWhiteSpace(instanceId)) return;
        try
        {
            await _catalog.SetStoppedIntentAsync(instanceId, stopped);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[AppActions] failed to record StoppedIntent={Stopped} for {InstanceId}", stopped, instanceId);
        }
    }
}
