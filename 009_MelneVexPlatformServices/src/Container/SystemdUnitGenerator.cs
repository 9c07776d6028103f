/*
 * Renders the systemd user unit that runs one container spec under podman: ExecStartPre clears a
 * stale container of the same name, ExecStart runs the container in the foreground with the env
 * file, ports, mounts, networks, labels and health check of the spec, ExecStop stops it, and
 * Restart= carries the app's restart policy. Podman's stderr is appended to the given log file.
 */
using System.Text;
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Services.Container;

/// <summary>Builds systemd unit files for container specs.</summary>
public static class SystemdUnitGenerator
{
    public const string PodmanPath = "/usr/bin/podman";

    /// <summary>The unit file text for <paramref name="spec"/>.</summary>
    public static string GenerateUnitFile(DockerContainerSpec spec, string envFile, AppRestartPolicy policy, string logPath)
    {
        var sb = new StringBuilder();
        sb.AppendLine("[Unit]");
        sb.AppendLine($"Description=MelneVex container {spec.Name}");
        sb.AppendLine("Wants=network-online.target");
        sb.AppendLine("After=network-online.target");
        sb.AppendLine();
        sb.AppendLine("[Service]");
        sb.AppendLine($"Restart={policy.SystemdValue()}");
        sb.AppendLine("RestartSec=5");
        sb.AppendLine("TimeoutStartSec=300");
        sb.AppendLine($"ExecStartPre=-{PodmanPath} rm -f --ignore {Quote(spec.Name)}");
        sb.AppendLine($"ExecStart={PodmanPath} {string.Join(' ', RunArguments(spec, envFile).Select(Quote))}");
        sb.AppendLine($"ExecStop={PodmanPath} stop -t 10 {Quote(spec.Name)}");
        sb.AppendLine($"StandardError=append:{logPath}");
        sb.AppendLine();
        sb.AppendLine("[Install]");
        sb.AppendLine("WantedBy=default.target");
        return sb.ToString();
    }

    /// <summary>The <c>podman run</c> arguments (without the executable) for a spec.</summary>
    public static IReadOnlyList<string> RunArguments(DockerContainerSpec spec, string envFile)
    {
        var args = new List<string> { "run", "--rm", "--name", spec.Name, "--env-file", envFile };
        foreach (var p in spec.PortMappings) { args.Add("-p"); args.Add(p); }
        foreach (var v in spec.BindMounts.Concat(spec.NamedVolumes)) { args.Add("-v"); args.Add(v); }
        foreach (var n in spec.Networks) { args.Add("--network"); args.Add(n); }
        foreach (var (k, v) in spec.Labels) { args.Add("--label"); args.Add($"{k}={v}"); }
        foreach (var h in spec.ExtraHosts ?? Array.Empty<string>()) { args.Add("--add-host"); args.Add(h); }
        foreach (var g in spec.GroupAdd ?? Array.Empty<string>()) { args.Add("--group-add"); args.Add(g); }
        if (spec.Init == true) args.Add("--init");
        if (!string.IsNullOrEmpty(spec.User)) { args.Add("--user"); args.Add(spec.User); }
        if (!string.IsNullOrEmpty(spec.WorkingDir)) { args.Add("--workdir"); args.Add(spec.WorkingDir); }
        if (spec.Healthcheck is { Count: > 0 } hc)
        {
            // Compose form: ["CMD-SHELL", "cmd"] or ["CMD", "a", "b"]; NONE disables the check.
            var kind = hc[0];
            if (kind.Equals("NONE", StringComparison.OrdinalIgnoreCase))
            {
                args.Add("--no-healthcheck");
            }
            else
            {
                var cmd = kind.Equals("CMD-SHELL", StringComparison.OrdinalIgnoreCase) || kind.Equals("CMD", StringComparison.OrdinalIgnoreCase)
                    ? string.Join(' ', hc.Skip(1))
                    : string.Join(' ', hc);
                args.Add("--health-cmd"); args.Add(cmd);
                if (spec.HealthcheckInterval is { } i) { args.Add("--health-interval"); args.Add($"{(int)i.TotalSeconds}s"); }
                if (spec.HealthcheckTimeout is { } t) { args.Add("--health-timeout"); args.Add($"{(int)t.TotalSeconds}s"); }
                if (spec.HealthcheckStartPeriod is { } s) { args.Add("--health-start-period"); args.Add($"{(int)s.TotalSeconds}s"); }
                if (spec.HealthcheckRetries is { } r) { args.Add("--health-retries"); args.Add(r.ToString()); }
            }
        }
        if (spec.Entrypoint is { Count: > 0 } ep)
        {
            args.Add("--entrypoint"); args.Add(ep[0]);
        }
        args.Add(spec.Image);
        if (spec.Entrypoint is { Count: > 1 } epArgs) args.AddRange(epArgs.Skip(1));
        if (spec.Command is { Count: > 0 } command) args.AddRange(command);
        return args;
    }

    /// <summary>
    /// Quotes one argument for a systemd command line: '%' and '$' are doubled (systemd specifier
    /// and variable expansion), and arguments with spaces, quotes or backslashes are wrapped in
    /// double quotes with C-style escapes.
    /// </summary>
    public static string Quote(string arg)
    {
        var escaped = arg.Replace("%", "%%").Replace("$", "$$");
        if (escaped.Length > 0 && !escaped.Any(c => char.IsWhiteSpace(c) || c is '"' or '\'' or '\\' or ';'))
            return escaped;
        return "\"" + escaped.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
