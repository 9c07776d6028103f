/*
 * Checks whether anything already holds port 53 on the host and, when the holder is the
 * systemd-resolved stub listener, frees it by rewriting that daemon's config and restarting it.
 * DetectAsync combines three probes: parsing ss output for owning processes, a trial UDP bind as a
 * fallback, and a read of the process's own uid and effective capabilities from /proc.
 * ReleaseAsync always runs detection first, then either takes the automatic path in
 * DisableSystemdResolvedStubAsync or returns manual shell steps. Every path reports through result
 * objects instead of throwing, and the automatic path runs detection again to confirm the port
 * really came free.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MelneVex.Platform.Services.Models;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Detects and releases port 53 on a Linux host so MelneVex can serve DNS.
/// systemd-resolved's stub resolver is the common holder on Ubuntu/Debian.
/// We do NOT modify /etc/resolv.conf — only systemd-resolved's listener config.
/// </summary>
public class Port53ReleaseService
{
    private readonly ILogger<Port53ReleaseService> _logger;
    private readonly IOptionsMonitor<DnsConfig> _config;

    public Port53ReleaseService(
        ILogger<Port53ReleaseService> logger,
        IOptionsMonitor<DnsConfig> config)
    {
        _logger = logger;
        _config = config;
    }

    /// <summary>
    /// Starts with IsFree true and only flips it on evidence. Nothing escapes from here: a failed
    /// process launch comes back as empty output, and socket errors are caught.
    /// </summary>
    public async Task<Port53Status> DetectAsync(CancellationToken ct = default)
    {
        var result = new Port53Status { IsFree = true };

        // 1. Read listener state via ss (iproute2, always present on Ubuntu/Debian)
        var (_, ssOut, _) = await RunProcessAsync("ss", "-tulnp \"sport = :53\"", ct);
        // Lines are parsed only when the output contains UNCONN, the state ss shows for
        // unconnected UDP sockets. A line counts as a holder only if ExtractProcessOwner finds a
        // name in it, so rows without a users field are skipped.
        if (!string.IsNullOrWhiteSpace(ssOut) && ssOut.Contains("UNCONN"))
        {
            foreach (var line in ssOut.Split('\n'))
            {
                if (line.Contains(":53"))
                {
                    var owner = ExtractProcessOwner(line);
                    if (!string.IsNullOrEmpty(owner))
                    {
                        result.IsFree = false;
                        // Protocol comes from the line's first column: a row beginning with udp is
                        // recorded as UDP, and anything else is recorded as TCP.
                        result.Holders.Add(new Port53Holder
                        {
                            ProcessName = owner,
                            Protocol = line.StartsWith("udp") ? "UDP" : "TCP",
                            RawLine = line.Trim()
                        });
                    }
                }
            }
        }

        // 2. Fallback: try to bind a UDP socket on 0.0.0.0:53
        if (result.IsFree)
        {
            // The trial bind runs only when ss named no holder, for example when ss printed
            // nothing usable. The socket is closed at once, so the probe never keeps the port.
            try
            {
                using var sock = new System.Net.Sockets.Socket(
                    System.Net.Sockets.AddressFamily.InterNetwork,
                    System.Net.Sockets.SocketType.Dgram,
                    System.Net.Sockets.ProtocolType.Udp);
                sock.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, 53));
                sock.Close();
            }
            catch (System.Net.Sockets.SocketException ex) when (ex.SocketErrorCode == System.Net.Sockets.SocketError.AddressAlreadyInUse)
            {
                // Only AddressAlreadyInUse counts as occupied. The placeholder holder means
                // ReleaseAsync always finds at least one entry when IsFree is false.
                result.IsFree = false;
                if (result.Holders.Count == 0)
                {
                    result.Holders.Add(new Port53Holder
                    {
                        ProcessName = "(unknown - address already in use)",
                        Protocol = "UDP",
                        RawLine = ""
                    });
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as a permission error when binding a low port without
                // privileges, is only logged and leaves IsFree true.
                _logger.LogWarning(ex, "Port53 detect: could not probe UDP socket");
            }
        }

        // 3. CAP_NET_BIND_SERVICE check (for non-root runs)
        if (!IsRunningAsRoot())
        {
            // Capability state is reported alongside the other results but never changes IsFree;
            // root is treated as able to bind without checking its capability set.
            result.HasBindCapability = HasCapNetBindService();
            if (!result.HasBindCapability)
            {
                result.Warnings.Add(
                    "MelneVex does not have CAP_NET_BIND_SERVICE. " +
                    "Port 53 binding will fail unless the systemd unit is configured with " +
                    "AmbientCapabilities or the binary is run as root.");
            }
        }
        else
        {
            result.HasBindCapability = true;
        }

        return result;
    }

    /// <summary>
    /// Release port 53 by disabling systemd-resolved's stub listener and restarting it.
    /// systemd-resolved keeps running as a forwarding DNS resolver for the host.
    /// </summary>
    public async Task<Port53ReleaseResult> ReleaseAsync(CancellationToken ct = default)
    {
        // Release always begins from a fresh detection, so a port that is already free returns
        // success without touching any file.
        var detect = await DetectAsync(ct);
        if (detect.IsFree)
            return new Port53ReleaseResult { Success = true, Message = "Port 53 was already free. No action taken." };

        var holders = detect.Holders;
        // Any holder whose name contains systemd-resolve selects the automatic path. The second,
        // case-sensitive test also catches the daemon name cut to the 15 characters Linux keeps
        // for a process name.
        if (holders.Any(h => h.ProcessName.Contains("systemd-resolved", StringComparison.OrdinalIgnoreCase) ||
                             h.ProcessName.Contains("systemd-resolve")))
        {
            return await DisableSystemdResolvedStubAsync(ct);
        }

        // The remaining checks look only at the first holder; a name containing named or bind, in
        // any case, gets the BIND instructions.
        var first = holders.First().ProcessName;
        if (first.Contains("dnsmasq", StringComparison.OrdinalIgnoreCase))
        {
            return new Port53ReleaseResult
            {
                Success = false,
                Message = "Port 53 is held by dnsmasq. To free it, run:",
                Instructions = [
                    "sudo systemctl stop dnsmasq",
                    "sudo systemctl disable dnsmasq",
                    "Then re-run this release operation."
                ]
            };
        }

        if (first.Contains("named", StringComparison.OrdinalIgnoreCase) ||
            first.Contains("bind", StringComparison.OrdinalIgnoreCase))
        {
            return new Port53ReleaseResult
            {
                Success = false,
                Message = "Port 53 is held by BIND/named. To free it, run:",
                Instructions = [
                    "sudo systemctl stop named",
                    "sudo systemctl disable named",
                    "Then re-run this release operation."
                ]
            };
        }

        // An unrecognised holder, including the placeholder added by the bind probe, gets generic
        // steps that name it.
        return new Port53ReleaseResult
        {
            Success = false,
            Message = $"Port 53 is held by an unknown service: {first}.",
            Instructions = [
                "Find the process: sudo ss -tulnp 'sport = :53'",
                "Stop and disable that service",
                "Re-run this release operation"
            ]
        };
    }

    /// <summary>
    /// Builds the new config text first and only then checks for root, so a non-root caller gets
    /// manual steps and no file is written. When the write succeeds, it restarts the daemon and
    /// runs detection again to judge the outcome.
    /// </summary>
    private async Task<Port53ReleaseResult> DisableSystemdResolvedStubAsync(CancellationToken ct)
    {
        // Edit /etc/systemd/resolved.conf to set DNSStubListener=no under [Resolve],
        // adding upstream fallback resolvers if none are configured.
        const string confPath = "/etc/systemd/resolved.conf";
        try
        {
            string content;
            try
            {
                content = await File.ReadAllTextAsync(confPath, ct);
            }
            catch (FileNotFoundException)
            {
                // A missing file is treated as holding only the header. For example, "[Resolve]\n"
                // splits into the header and an empty line and becomes the header,
                // DNSStubListener=no, the FallbackDNS line and a trailing newline.
                content = "[Resolve]\n";
            }

            var lines = content.Split('\n').ToList();
            // Removing every existing DNSStubListener line first leaves exactly one active setting
            // after the insert. Commented lines start with '#' and are left alone.
            lines.RemoveAll(l => l.TrimStart().StartsWith("DNSStubListener", StringComparison.Ordinal));

            var sectionFound = false;
            for (var i = 0; i < lines.Count; i++)
            {
                if (lines[i].Trim().Equals("[Resolve]", StringComparison.OrdinalIgnoreCase))
                {
                    sectionFound = true;
                    // The setting goes directly below the first [Resolve] header only. FallbackDNS
                    // is added only when no uncommented FallbackDNS line exists anywhere in the
                    // file, so an existing upstream choice is kept.
                    lines.Insert(i + 1, "DNSStubListener=no");
                    if (!lines.Any(l => l.TrimStart().StartsWith("FallbackDNS", StringComparison.Ordinal)))
                        lines.Insert(i + 2, "FallbackDNS=1.1.1.1 8.8.8.8");
                    break;
                }
            }

            // When no [Resolve] header exists, the section is appended at the end with both
            // settings.
            if (!sectionFound)
            {
                lines.Add("[Resolve]");
                lines.Add("DNSStubListener=no");
                lines.Add("FallbackDNS=1.1.1.1 8.8.8.8");
            }

            var newContent = string.Join('\n', lines);

            // Root is required for the write. The instructions returned instead use sed to set the
            // stub listener and tee to append a FallbackDNS line.
            if (!IsRunningAsRoot())
            {
                return new Port53ReleaseResult
                {
                    Success = false,
                    Message = "Need root to edit /etc/systemd/resolved.conf. Run the installer with sudo, or run:",
                    Instructions = [
                        "sudo sed -i 's/^#\\?DNSStubListener=.*/DNSStubListener=no/' /etc/systemd/resolved.conf",
                        "echo 'FallbackDNS=1.1.1.1 8.8.8.8' | sudo tee -a /etc/systemd/resolved.conf",
                        "sudo systemctl restart systemd-resolved",
                        "Then re-run this release operation."
                    ]
                };
            }

            // Overwrites the whole file with the rebuilt lines joined by '\n'.
            await File.WriteAllTextAsync(confPath, newContent, ct);
            _logger.LogInformation("Port53Release: updated {Conf} to disable DNSStubListener", confPath);

            // Restart systemd-resolved so it releases :53
            var (rc, _, er) = await RunProcessAsync("systemctl", "restart systemd-resolved", ct);
            // A nonzero exit code, including -1 when systemctl could not be started, reports the
            // edit as done but the restart as failed, with stderr in the message.
            if (rc != 0)
            {
                return new Port53ReleaseResult
                {
                    Success = false,
                    Message = $"Edited {confPath} but failed to restart systemd-resolved: {er}",
                    Instructions = [
                        "Run manually: sudo systemctl restart systemd-resolved"
                    ]
                };
            }

            // The pause gives the restarted daemon time to drop its listener before the port is
            // probed again; the reported Success is that second detection's IsFree.
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
            var detectAfterRelease = await DetectAsync(ct);

            return new Port53ReleaseResult
            {
                Success = detectAfterRelease.IsFree,
                Message = detectAfterRelease.IsFree
                    ? "Port 53 released. systemd-resolved is still running and forwarding DNS to upstream (1.1.1.1, 8.8.8.8)."
                    : $"Released but port 53 is still in use by: {string.Join(", ", detectAfterRelease.Holders.Select(h => h.ProcessName))}",
                Instructions = detectAfterRelease.IsFree
                    ? ["Port 53 is now free for MelneVex to bind. Click 'Enable DNS' to start the responder."]
                    : ["Try again or check the holder manually."]
            };
        }
        catch (Exception ex)
        {
            // Any exception in the sequence, including cancellation of the token during the delay,
            // ends here and is turned into a failed result with manual commands.
            _logger.LogError(ex, "Port53Release: failed to release port 53");
            return new Port53ReleaseResult
            {
                Success = false,
                Message = $"Failed: {ex.Message}",
                Instructions = ["Manually run:", "sudo sed -i 's/^#\\?DNSStubListener=.*/DNSStubListener=no/' /etc/systemd/resolved.conf", "sudo systemctl restart systemd-resolved"]
            };
        }
    }

    /// <summary>
    /// Reads the Uid: line of /proc/self/status, which lists the real, effective, saved and
    /// filesystem uids; if any of them is 0, the process counts as root. For example,
    /// "Uid:\t1000\t0\t0\t0" returns true. A non-Unix platform, a missing file or any read error
    /// gives false.
    /// </summary>
    private static bool IsRunningAsRoot()
    {
        try
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                var status = File.ReadAllText("/proc/self/status");
                foreach (var line in status.Split('\n'))
                {
                    if (line.StartsWith("Uid:"))
                        return line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Skip(1).Contains("0");
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Parses the hex mask on the CapEff: line and tests bit 10. For example,
    /// "CapEff:\t0000000000000400" parses to 1024 and returns true. A missing line or any read or
    /// parse failure gives false.
    /// </summary>
    private static bool HasCapNetBindService()
    {
        try
        {
            // Linux capabilities can be read from /proc/self/status
            if (File.Exists("/proc/self/status"))
            {
                var status = File.ReadAllText("/proc/self/status");
                foreach (var line in status.Split('\n'))
                {
                    if (line.StartsWith("CapEff:"))
                    {
                        var hex = line.Split()[1];
                        if (long.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var caps))
                        {
                            // CAP_NET_BIND_SERVICE = 1 << 10 = 1024
                            return (caps & (1 << 10)) != 0;
                        }
                    }
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Returns the first quoted name after users:((" in an ss row. For example,
    /// users:(("dnsmasq",pid=812,fd=4)) yields dnsmasq. A row without that marker, or with an empty
    /// name, yields "".
    /// </summary>
    private static string ExtractProcessOwner(string ssLine)
    {
        var usersIdx = ssLine.IndexOf("users:((\"", StringComparison.Ordinal);
        if (usersIdx < 0) return "";
        usersIdx += "users:((\"".Length;
        var end = ssLine.IndexOf('"', usersIdx);
        return end > usersIdx ? ssLine[usersIdx..end] : "";
    }

    /// <summary>
    /// Starts the program directly, without a shell, and begins reading stdout and stderr before
    /// waiting for exit, so a full pipe cannot stall the child. Any failure, such as a missing
    /// executable or cancellation, returns exit code -1, empty stdout and the exception message as
    /// stderr.
    /// </summary>
    private static async Task<(int exitCode, string stdout, string stderr)> RunProcessAsync(
        string file, string args, CancellationToken ct)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = file,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = new Process { StartInfo = psi };
            proc.Start();
            var outputTask = proc.StandardOutput.ReadToEndAsync(ct);
            var errorTask = proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
            return (proc.ExitCode, await outputTask, await errorTask);
        }
        catch (Exception ex)
        {
            return (-1, "", ex.Message);
        }
    }
}

/// <summary>
/// Returned by DetectAsync. Holders has at least one entry whenever IsFree is false, and Warnings
/// holds the text explaining a missing bind capability.
/// </summary>
public class Port53Status
{
    public bool IsFree { get; set; }
    public List<Port53Holder> Holders { get; set; } = [];
    public bool HasBindCapability { get; set; }
    public List<string> Warnings { get; set; } = [];
}

public class Port53Holder
{
    public string ProcessName { get; set; } = "";
    public string Protocol { get; set; } = "";
    public string RawLine { get; set; } = "";
}

public class Port53ReleaseResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    /// <summary>
    /// Lines meant for display. Some are shell commands and others are plain steps, so callers
    /// should not run them blindly.
    /// </summary>
    public string[] Instructions { get; set; } = [];
}
