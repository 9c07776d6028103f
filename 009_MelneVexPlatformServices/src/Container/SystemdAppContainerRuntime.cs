/*
 * Runs each instance's container through a per-user systemd unit and checks that Podman really has
 * it running. EnsureRunningAsync writes the env file first, then the unit file that points at it,
 * reloads systemd, starts or enables the unit, and polls `podman inspect` until the container runs
 * or the polling window ends. If the container never runs, the failure diagnostic is built from
 * systemd status, the container-run.log next to the env file, and the unit's journal. The other
 * methods send single systemctl verbs to a unit named `containerName + ".service"`, so container
 * names and unit file names must match.
 */
using System.Text.RegularExpressions;
using MelneVex.Platform.Domain.ValueObjects;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Container;

/// <summary>
/// systemd user units that run MelneVex's container specs. MelneVex does not keep a container alive
/// itself: it renders a unit file, enables or disables it according to <see cref="AppRestartPolicy"/>,
/// and leaves lifetime to systemd plus the container runtime's restart policy.
/// </summary>
/// <remarks>
/// <para>
/// Output of every shell-out is captured, never routed to <c>Console.Out</c>. Per-instance
/// secrets are written into the env file rather than onto command lines.
/// </para>
/// </remarks>
public sealed class SystemdAppContainerRuntime : IAppContainerRuntime
{
  private readonly ILogger<SystemdAppContainerRuntime> _logger;
  private readonly IInstancePathResolver _paths;
  private readonly string _homeDir;

  /// <summary>
  /// Defaults to the running service user's home (<c>HOME</c>, then the user profile folder) so the
  /// unit directory follows whichever user the service runs as. Tests inject an explicit home so they
  /// never depend on the live service user's directory.
  /// </summary>
  public SystemdAppContainerRuntime(
      ILogger<SystemdAppContainerRuntime> logger,
      IInstancePathResolver paths,
      string? homeDirectory = null)
  {
    _logger = logger;
    _paths = paths;
    // If no home directory is passed in, HOME is used, then the user profile folder, then a fixed
    // path. The unit directory and every systemctl call depend on this value.
    _homeDir = homeDirectory
        ?? Environment.GetEnvironmentVariable("HOME")
        ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
        ?? "/opt/melnevex";
  }

  /// <summary>
  /// This is true on any Linux host. No check is made here for systemd or Podman.
  /// </summary>
  public bool IsSupported => OperatingSystem.IsLinux();

  public async Task<ContainerStartResult> EnsureRunningAsync(
      string instanceId, DockerContainerSpec spec, AppRestartPolicy policy, CancellationToken ct = default)
  {
    try
    {
      // The env file is written before the unit because the generated unit refers to its path.
      string envFile = await WriteEnvFileAsync(instanceId, spec, ct);
      // The log path sits beside container.env in the instance config dir. If the directory name
      // is null, it becomes a relative "container-run.log".
      string logPath = Path.Combine(
          Path.GetDirectoryName(envFile) ?? string.Empty, "container-run.log");
      string unitDir = SystemdUserCommands.UnitDir(_homeDir);
      Directory.CreateDirectory(unitDir);
      // The unit file name is the spec name plus ".service". The same spec name is later passed to
      // podman inspect, so the unit and the container must share that name.
      string unitPath = Path.Combine(unitDir, spec.Name + ".service");
      await File.WriteAllTextAsync(
          unitPath, SystemdUnitGenerator.GenerateUnitFile(spec, envFile, policy, logPath), ct);
      // The reload comes before start or enable so that systemd runs the unit file just written
      // and not a cached older copy.
      await SystemdUserCommands.RunAsync(
          _logger, "/usr/bin/systemctl", "--user daemon-reload", _homeDir, ct);
      // For example, None gives "--user start web.service", which runs the unit now without
      // adding it to boot. Every other policy gives "--user enable --now web.service".
      string verb = policy == AppRestartPolicy.None ? "--user start" : "--user enable --now";
      await SystemdUserCommands.RunAsync(
          _logger, "/usr/bin/systemctl", verb + " " + spec.Name + ".service", _homeDir, ct);
      _logger.LogInformation(
          "[AppRuntime] unit {Unit} ensured (policy={Policy}, env={EnvFile})",
          spec.Name, policy, envFile);

      // The systemctl calls above can succeed even when no container was created, so the runtime
      // is asked directly.
      ContainerStartResult result = await VerifyContainerCreatedAsync(spec.Name, logPath, ct);
      return result;
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "[AppRuntime] ensure failed for {Name} (instance {InstanceId})", spec.Name, instanceId);
      // Any step that throws becomes a failed result carrying only the exception message, with no
      // verification diagnostics. A cancellation also ends up here as a failure.
      return new ContainerStartResult(false, null, ex.Message);
    }
  }

  /// <summary>
  /// Confirms the container reached a running state after <c>systemctl --user start/enable</c>
  /// returned. A successful systemctl call does not prove the container was created, so the
  /// runtime is asked directly. Polls the container state briefly to absorb the create-then-run
  /// window, and on failure captures the systemd unit status, the podman stderr log, and the
  /// unit's journal so the caller sees the real cause.
  /// </summary>
  private async Task<ContainerStartResult> VerifyContainerCreatedAsync(
      string containerName, string logPath, CancellationToken ct)
  {
    // Forty attempts with a 500 ms delay after each give about 20 s of waiting, plus the time each
    // inspect call takes.
    const int maxAttempts = 40;
    for (int attempt = 1; attempt <= maxAttempts; attempt++)
    {
      // Only the trimmed text "true" or "false" is recognised. Any other output, such as an error
      // because the container does not exist yet, is treated as not running and polling continues.
      string state = (await SystemdUserCommands.RunCaptureAsync(
          _logger, "/usr/bin/podman", "inspect --format {{.State.Running}} " + containerName,
          _homeDir, ct)).Trim();

      if (state == "true")
      {
        _logger.LogInformation(
            "[AppRuntime] container {Name} reached running state after {Attempt} attempt(s)",
            containerName, attempt);
        return new ContainerStartResult(true, containerName, null);
      }

      // A container that exists but is stopped is logged and still polled. Systemd may restart it
      // within the window.
      if (state == "false")
      {
        _logger.LogWarning(
            "[AppRuntime] container {Name} exists but is not running (attempt {Attempt}/{Max})",
            containerName, attempt, maxAttempts);
      }

      // The delay also runs after the last attempt. A cancellation here throws instead of
      // returning a result.
      await Task.Delay(500, ct);
    }

    string diagnostic = await CaptureFailureDiagnosticsAsync(containerName, logPath, ct);
    _logger.LogError(
        "[AppRuntime] container {Name} did not reach running state within the verification window. {Diag}",
        containerName, diagnostic);
    return new ContainerStartResult(false, null, diagnostic);
  }

  private async Task<string> CaptureFailureDiagnosticsAsync(
      string containerName, string logPath, CancellationToken ct)
  {
    // The diagnostic lists, in order: the container name, is-active, the last 5 status lines, the
    // podman stderr log if it is non-empty, and the last 50 journal lines. The parts are joined
    // with newlines.
    var parts = new List<string>();
    parts.Add("container: " + containerName);

    string status = await SystemdUserCommands.RunCaptureAsync(
        _logger, "/usr/bin/systemctl", "--user --no-pager is-active " + containerName + ".service",
        _homeDir, ct);
    parts.Add("systemd is-active: " + status.Trim());

    string details = await SystemdUserCommands.RunCaptureAsync(
        _logger, "/usr/bin/systemctl", "--user --no-pager -n 5 status " + containerName + ".service",
        _homeDir, ct);
    parts.Add("systemd status:\n" + details.Trim());

    try
    {
      // A missing or empty log adds nothing. A read error is recorded as its own entry so the rest
      // of the diagnostic is still returned.
      if (File.Exists(logPath))
      {
        string stderr = (await File.ReadAllTextAsync(logPath, ct)).Trim();
        if (stderr.Length > 0)
        {
          parts.Add("podman stderr (" + logPath + "):\n" + stderr);
        }
      }
    }
    catch (Exception ex)
    {
      parts.Add("could not read stderr log " + logPath + ": " + ex.Message);
    }

    string journal = await SystemdUserCommands.RunCaptureAsync(
        _logger, "journalctl", "--user --no-pager -n 50 -u " + containerName + ".service",
        _homeDir, ct);
    parts.Add("journal (" + containerName + ".service, last 50 lines):\n" + journal.Trim());

    return string.Join("\n", parts);
  }

  public Task StartAsync(string containerName, CancellationToken ct = default)
      => SystemdUserCommands.RunAsync(
          _logger, "/usr/bin/systemctl", "--user start " + containerName + ".service", _homeDir, ct);

  public Task StopAsync(string containerName, CancellationToken ct = default)
      => SystemdUserCommands.RunAsync(
          _logger, "/usr/bin/systemctl", "--user stop " + containerName + ".service", _homeDir, ct);

  public Task RestartAsync(string containerName, CancellationToken ct = default)
      => SystemdUserCommands.RunAsync(
          _logger, "/usr/bin/systemctl", "--user restart " + containerName + ".service", _homeDir, ct);

  /// <summary>
  /// Enabling only adds the unit to autostart and does not start it now. Disabling uses --now, so
  /// it also stops the running container.
  /// </summary>
  public Task SetAutoStartAsync(string containerName, bool enabled, CancellationToken ct = default)
  {
    string verb = enabled
        ? "--user enable " + containerName + ".service"
        : "--user disable --now " + containerName + ".service";
    return SystemdUserCommands.RunAsync(_logger, "/usr/bin/systemctl", verb, _homeDir, ct);
  }

  public async Task RemoveAsync(string containerName, CancellationToken ct = default)
  {
    // The unit is disabled and stopped while its file still exists. Only then is the file deleted
    // and the container force-removed.
    await SystemdUserCommands.RunAsync(
        _logger, "/usr/bin/systemctl", "--user disable --now " + containerName + ".service", _homeDir, ct);
    string unitPath = Path.Combine(
        SystemdUserCommands.UnitDir(_homeDir), containerName + ".service");
    // A unit file that is already gone is skipped, so RemoveAsync can be repeated.
    if (File.Exists(unitPath))
    {
      File.Delete(unitPath);
    }

    await SystemdUserCommands.RunAsync(
        _logger, "/usr/bin/podman", "rm -f " + containerName, _homeDir, ct);
    // The reload comes last so systemd forgets the deleted unit.
    await SystemdUserCommands.RunAsync(
        _logger, "/usr/bin/systemctl", "--user daemon-reload", _homeDir, ct);
  }

  /// <summary>
  /// This only checks whether the file exists. It does not ask systemd and does not look at whether
  /// the unit is active or enabled.
  /// </summary>
  public Task<bool> UnitExistsAsync(string containerName, CancellationToken ct = default)
  {
    string unitPath = Path.Combine(
        SystemdUserCommands.UnitDir(_homeDir), containerName + ".service");
    return Task.FromResult(File.Exists(unitPath));
  }

  public async Task ApplyPolicyAsync(string containerName, AppRestartPolicy policy, CancellationToken ct = default)
  {
    string unitPath = Path.Combine(
        SystemdUserCommands.UnitDir(_homeDir), containerName + ".service");
    // Applying a policy needs a unit that EnsureRunningAsync has already installed. Otherwise this
    // throws.
    if (!File.Exists(unitPath))
    {
      throw new InvalidOperationException("unit for " + containerName + " not found");
    }

    // Rewrite the Restart= directive in the installed unit. Targeted in-place replace keeps the
    // unit's other content byte-stable and avoids re-deriving the spec from the registered instance.
    string existing = await File.ReadAllTextAsync(unitPath, ct);
    // Multiline mode makes ^ and $ match each line, so every Restart= line is replaced. A unit
    // with no Restart= line is written back unchanged.
    string mutated = Regex.Replace(
        existing, "(?m)^Restart=.*$", "Restart=" + policy.SystemdValue());
    await File.WriteAllTextAsync(unitPath, mutated, ct);

    // Systemd must reload the edited file before enable or start takes effect.
    await SystemdUserCommands.RunAsync(
        _logger, "/usr/bin/systemctl", "--user daemon-reload", _homeDir, ct);

    // The enable-state half of the policy lives outside the unit (WantedBy=...); toggle it here.
    if (policy == AppRestartPolicy.None)
    {
      // None removes the unit from autostart and then starts it, so the container is running
      // after this call even though it will not start at boot.
      await SystemdUserCommands.RunAsync(
          _logger, "/usr/bin/systemctl", "--user disable " + containerName + ".service", _homeDir, ct);
      await SystemdUserCommands.RunAsync(
          _logger, "/usr/bin/systemctl", "--user start " + containerName + ".service", _homeDir, ct);
    }
    else
    {
      // Other policies enable the unit and start it if it is stopped. A running unit is not
      // restarted.
      await SystemdUserCommands.RunAsync(
          _logger, "/usr/bin/systemctl", "--user enable --now " + containerName + ".service", _homeDir, ct);
    }

    _logger.LogInformation(
        "[AppRuntime] restart policy of {Name} updated to {Policy}", containerName, policy);
  }

  /// <summary>
  /// Writes the runtime env file to <c>{configDir}/container.env</c> atomically (write to
  /// <c>.tmp</c>, then move). The unit file is handed the path so per-instance secrets stay out
  /// of the unit file itself.
  /// </summary>
  private async Task<string> WriteEnvFileAsync(string instanceId, DockerContainerSpec spec, CancellationToken ct)
  {
    string cfgDir = await _paths.GetConfigDirAsync(instanceId);
    Directory.CreateDirectory(cfgDir);
    string target = Path.Combine(cfgDir, "container.env");
    // The temporary file sits in the same directory, so the move below replaces the target in one
    // step. Readers therefore never see a half-written env file.
    string tmp = target + ".tmp";
    // Embedded newlines would corrupt the file format, so they are flattened to spaces.
    IEnumerable<string> lines = spec.Env
        .Where(e => !string.IsNullOrWhiteSpace(e))
        .Select(e => e.Contains('\n') ? e.Replace("\n", " ") : e);
    await File.WriteAllLinesAsync(tmp, lines, ct);
    // The move overwrites any existing container.env, so it is replaced on every ensure.
    File.Move(tmp, target, overwrite: true);
    return target;
  }
}
