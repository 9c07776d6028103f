/*
 * Model types that a compose file is read into, plus computed properties that turn its loosely
 * typed fields into fixed shapes. ComposeService keeps command, environment, dependency, host and
 * tmpfs fields as object so that either list or mapping syntax can be held. DependsOnList,
 * EnvironmentDict and CommandList inspect the runtime type and build a fresh collection on each
 * read. ParsedPorts splits the Ports strings into ComposePortMapping values. ComposeNetwork and
 * ComposeVolume carry top-level network and volume entries. None of the computed properties change
 * the stored fields, so edits to a returned collection are not kept unless the caller writes them
 * back.
 */
namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Represents a Docker Compose service definition.
/// </summary>
public class ComposeService
{
    /// <summary>Docker image reference (e.g. registry.example.com/team/app:1.0.4).</summary>
    public string? Image { get; set; }

    /// <summary>
    /// Optional human-readable container name. When omitted, the platform
    /// sets it to melnevex-{instanceId}.
    /// </summary>
    public string? ContainerName { get; set; }

    /// <summary>Container start command.</summary>
    public object? Command { get; set; }

    /// <summary>Container entrypoint.</summary>
    public object? Entrypoint { get; set; }

    /// <summary>Run an init process (PID 1 reaper) inside the container.</summary>
    public bool? Init { get; set; }

    /// <summary>Working directory inside the container.</summary>
    public string? WorkingDir { get; set; }

    /// <summary>User to run the container as.</summary>
    public string? User { get; set; }

    /// <summary>Environment variables as a list (e.g. ["KEY=VALUE"]) or object.</summary>
    public object? Environment { get; set; }

    /// <summary>Env file(s) to load.</summary>
    public System.Collections.Generic.List<string>? EnvFile { get; set; }

    /// <summary>Port mappings: ["5100:80"] or ["0.0.0.0:5100:80"].</summary>
    public System.Collections.Generic.List<string>? Ports { get; set; }

    /// <summary>Volume mounts: same syntax as Docker Compose.</summary>
    public System.Collections.Generic.List<string>? Volumes { get; set; }

    /// <summary>Arbitrary metadata.</summary>
    public System.Collections.Generic.Dictionary<string, string>? Labels { get; set; }

    /// <summary>Optional health check configuration.</summary>
    public System.Collections.Generic.Dictionary<string, object>? Healthcheck { get; set; }

    /// <summary>Services that must be running before this one.</summary>
    public object? DependsOn { get; set; }

    /// <summary>Restart policy: "no", "always", "unless-stopped", "on-failure".</summary>
    public string? Restart { get; set; }

    /// <summary>Run container in privileged mode.</summary>
    public bool? Privileged { get; set; }

    /// <summary>Add Linux capabilities.</summary>
    public System.Collections.Generic.List<string>? CapAdd { get; set; }

    /// <summary>Drop Linux capabilities.</summary>
    public System.Collections.Generic.List<string>? CapDrop { get; set; }

    /// <summary>DNS servers for the container.</summary>
    public System.Collections.Generic.List<string>? Dns { get; set; }

    /// <summary>DNS search domains.</summary>
    public System.Collections.Generic.List<string>? DnsSearch { get; set; }

    /// <summary>Add custom host-to-IP mappings.</summary>
    public object? ExtraHosts { get; set; }

    /// <summary>Networks to attach the container to.</summary>
    public System.Collections.Generic.List<string>? Networks { get; set; }

    /// <summary>Container domain name.</summary>
    public string? DomainName { get; set; }

    /// <summary>Container hostname.</summary>
    public string? Hostname { get; set; }

    /// <summary>Custom ulimit settings.</summary>
    public System.Collections.Generic.Dictionary<string, object>? Ulimits { get; set; }

    /// <summary>Security options: "no-new-privileges:true".</summary>
    public System.Collections.Generic.List<string>? SecurityOpt { get; set; }

    /// <summary>Mount the container's root filesystem as read-only.</summary>
    public string? ReadOnly { get; set; }

    /// <summary>tmpfs mounts: "/tmp" or ["/tmp", "/var/run"].</summary>
    public object? Tmpfs { get; set; }

    /// <summary>Keep stdin open (interactive).</summary>
    public string? StdinOpen { get; set; }

    /// <summary>Allocate a pseudo-TTY.</summary>
    public string? Tty { get; set; }

    /// <summary>
    /// Normalized list of service dependencies. Returns empty list when DependsOn is null.
    /// Handles both list and dictionary formats.
    /// </summary>
    public System.Collections.Generic.List<string> DependsOnList
    {
        get
        {
            // A new list is built on every get, so changes to the result never reach DependsOn.
            var result = new System.Collections.Generic.List<string>();
            if (DependsOn == null) return result;

            // Only a List<object> or a Dictionary<object, object> is recognised; a value of any
            // other runtime type, such as a bare string, yields an empty list.
            if (DependsOn is System.Collections.Generic.List<object> list)
            {
                // Null items are skipped, and each other item is turned into text with ToString.
                foreach (var item in list)
                {
                    if (item != null) result.Add(item.ToString() ?? "");
                }
            }
            else if (DependsOn is System.Collections.Generic.Dictionary<object, object> dict)
            {
                // In the mapping form only the keys are kept, so per-dependency settings are
                // dropped: {db: {condition: service_healthy}} gives ["db"].
                foreach (var key in dict.Keys)
                {
                    if (key != null) result.Add(key.ToString() ?? "");
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Normalized environment variables as a dictionary.
    /// Handles both list ["KEY=VALUE"] and dictionary {KEY: VALUE} formats.
    /// Returns empty dictionary when Environment is null.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string?> EnvironmentDict
    {
        get
        {
            // Keys compare case-insensitively, so "Path" and "PATH" share one entry and the one
            // read last wins.
            var result = new System.Collections.Generic.Dictionary<string, string?>
                (System.StringComparer.OrdinalIgnoreCase);

            if (Environment == null) return result;

            // As with DependsOnList, other runtime types give an empty dictionary; in the mapping
            // form a null value stays null rather than becoming an empty string.
            if (Environment is System.Collections.Generic.Dictionary<object, object> dict)
            {
                foreach (var (key, value) in dict)
                {
                    if (key != null)
                        result[key.ToString() ?? ""] = value?.ToString();
                }
            }
            else if (Environment is System.Collections.Generic.List<object> list)
            {
                foreach (var item in list.OfType<object>())
                {
                    if (item is not null)
                    {
                        var entry = item.ToString() ?? "";
                        // Splitting at the first '=' keeps any later '=' in the value: "URL=a=b"
                        // gives key "URL" with value "a=b", and "DEBUG=" gives an empty string.
                        var eqIdx = entry.IndexOf('=');
                        if (eqIdx < 0)
                        {
                            // An entry with no '=' is kept with a null value, which is distinct
                            // from the empty string that "KEY=" produces.
                            result[entry] = null;
                        }
                        else
                        {
                            result[entry[..eqIdx]] = entry[(eqIdx + 1)..];
                        }
                    }
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Normalized container start command as a list.
    /// Handles both string ("gunicorn -b 0.0.0.0:80 app:app") and list format.
    /// String command is wrapped in "/bin/sh -c" to preserve shell semantics.
    /// </summary>
    public System.Collections.Generic.List<string> CommandList
    {
        get
        {
            var result = new System.Collections.Generic.List<string>();
            if (Command == null) return result;

            // A list is taken as an exec-form argument vector and copied item by item, skipping
            // nulls, with no shell added.
            if (Command is System.Collections.Generic.List<object> list)
            {
                foreach (var item in list)
                {
                    if (item != null) result.Add(item.ToString() ?? "");
                }
            }
            else
            {
                // Any non-list value, not only a string, is turned into text and run through the
                // shell: "npm start" becomes ["/bin/sh", "-c", "npm start"].
                var cmd = Command.ToString() ?? "";
                result.Add("/bin/sh");
                result.Add("-c");
                result.Add(cmd);
            }

            return result;
        }
    }

    /// <summary>
    /// Normalized port mappings. Converts raw strings ["5100:80"] into structured ComposePortMapping objects.
    /// Supports: "container", "host:container", "hostIP:host:container".
    /// </summary>
    public System.Collections.Generic.List<ComposePortMapping> ParsedPorts
    {
        get
        {
            // Null Ports gives an empty list.
            if (Ports == null) return new System.Collections.Generic.List<ComposePortMapping>();

            var result = new System.Collections.Generic.List<ComposePortMapping>();
            foreach (var p in Ports)
            {
                // The entry is split on every ':'. Only one, two or three segments are handled,
                // and an entry with any other count adds nothing to the result.
                var slashIdx = p.IndexOf('/');
                var protocol = slashIdx < 0 ? "tcp" : p[(slashIdx + 1)..];
                var parts = (slashIdx < 0 ? p : p[..slashIdx]).Split(':');
                // A port segment that does not parse as an integer becomes 0 instead of raising an
                // error. Protocol comes from a "/proto" suffix or defaults to tcp, and a
                // container-only entry leaves HostPort at 0 and HostIP null.
                if (parts.Length == 1)
                {
                    // "80" → container-only
                    result.Add(new ComposePortMapping
                    {
                        ContainerPort = int.TryParse(parts[0], out var c1) ? c1 : 0,
                        Protocol = protocol,
                    });
                }
                else if (parts.Length == 2)
                {
                    // "host:container" → host:container mapping
                    result.Add(new ComposePortMapping
                    {
                        HostPort = int.TryParse(parts[0], out var h2) ? h2 : 0,
                        ContainerPort = int.TryParse(parts[1], out var c2) ? c2 : 0,
                        Protocol = protocol,
                    });
                }
                else if (parts.Length == 3)
                {
                    // "hostIP:host:container"
                    result.Add(new ComposePortMapping
                    {
                        HostIP = parts[0],
                        HostPort = int.TryParse(parts[1], out var h3) ? h3 : 0,
                        ContainerPort = int.TryParse(parts[2], out var c3) ? c3 : 0,
                        Protocol = protocol,
                    });
                }
            }

            return result;
        }
    }
}

/// <summary>
/// One parsed port entry. A HostPort of 0 comes from a container-only entry or from a host segment
/// that did not parse.
/// </summary>
public class ComposePortMapping
{
    /// <summary>Host bind address (e.g. "0.0.0.0").</summary>
    public string? HostIP { get; set; }

    /// <summary>External host port.</summary>
    public int HostPort { get; set; }

    /// <summary>Container port.</summary>
    public int ContainerPort { get; set; }

    /// <summary>Protocol: "tcp" or "udp". Defaults to "tcp" when parsing "host:container" strings.</summary>
    public string Protocol { get; set; } = "tcp";

    public override string ToString()
    {
        // The three-part form is written only when HostIP is set, and a container-only mapping
        // still prints a host part: ContainerPort 80 with HostPort 0 gives "0:80/tcp".
        if (!string.IsNullOrEmpty(HostIP))
            return $"{HostIP}:{HostPort}:{ContainerPort}/{Protocol}";
        return $"{HostPort}:{ContainerPort}/{Protocol}";
    }
}

/// <summary>
/// Represents a Docker Compose network.
/// </summary>
public class ComposeNetwork
{
    /// <summary>True if the network was created outside this compose file.</summary>
    public bool? External { get; set; }

    /// <summary>Network driver. Defaults to "bridge".</summary>
    public string? Driver { get; set; } = "bridge";

    /// <summary>Arbitrary metadata.</summary>
    public System.Collections.Generic.Dictionary<string, string>? Labels { get; set; }
}

/// <summary>
/// Represents a Docker Compose volume.
/// </summary>
public class ComposeVolume
{
    /// <summary>Volume driver. Empty means the daemon's default driver.</summary>
    public string? Driver { get; set; }

    /// <summary>Arbitrary metadata.</summary>
    public System.Collections.Generic.Dictionary<string, string>? Labels { get; set; }
}
