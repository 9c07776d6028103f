/*
 * Reads and changes host networking: the hostname through /etc/hostname and hostnamectl, the eth0
 * stanza in /etc/network/interfaces, and mDNS aliases kept as tab-separated "ip hostname" lines in
 * the avahi hosts file. File access goes through IFileHandler and commands go through
 * ISystemExecutor. Every write path calls BackupFileAsync on the target file before overwriting
 * it. Rejected input returns a CommandResult with exit code 1 and a message instead of throwing.
 */
using System.Text.RegularExpressions;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Application.Services;

public class NetworkService : INetworkService
{
    private readonly ISystemExecutor _executor;
    private readonly IFileHandler _fileHandler;

    private const string AvahiHostsPath = "/etc/avahi/hosts";
    private const string NetworkInterfacesPath = "/etc/network/interfaces";
    private const string HostnamePath = "/etc/hostname";

    public NetworkService(ISystemExecutor executor, IFileHandler fileHandler)
    {
        _executor = executor;
        _fileHandler = fileHandler;
    }

    /// <summary>
    /// Any read error returns the fixed fallback name.
    /// </summary>
    public async Task<string> GetHostnameAsync()
    {
        try
        {
            return (await _fileHandler.ReadFileAsync(HostnamePath)).Trim();
        }
        catch
        {
            return "melnevex.local";
        }
    }

    public async Task<CommandResult> SetHostnameAsync(string hostname)
    {
        // Rejects empty input, "localhost", and any name with characters other than letters,
        // digits, dots and hyphens, before it reaches the sudo command.
        if (string.IsNullOrWhiteSpace(hostname) || hostname == "localhost" || !Regex.IsMatch(hostname, @"^[A-Za-z0-9.-]+$"))
        {
            return new CommandResult(1, "", "Invalid hostname");
        }

        // The backup comes first. The file is written only if hostnamectl succeeds, so a failed
        // command leaves it untouched.
        await _fileHandler.BackupFileAsync(HostnamePath);
        
        var result = await _executor.ExecuteSudoAsync($"hostnamectl set-hostname {hostname}");
        
        if (result.IsSuccess)
        {
            await _fileHandler.WriteFileAsync(HostnamePath, hostname);
        }

        return result;
    }

    /// <summary>
    /// Builds the config from command output. The IP is the first token of `hostname -I`, the
    /// gateway is the token after "via" in the default route, and DNS is the last token of each
    /// nameserver line, joined with commas. Netmask and IsDhcp are fixed values rather than read
    /// from the host.
    /// </summary>
    public async Task<NetworkConfig> GetNetworkConfigAsync()
    {
        var hostname = await GetHostnameAsync();
        
        var ipResult = await _executor.ExecuteAsync("hostname -I", false);
        var ipAddress = ipResult.IsSuccess ? ipResult.StandardOutput.Trim().Split(' ').FirstOrDefault() ?? "" : "";
        
        var gateway = "";
        var gatewayResult = await _executor.ExecuteAsync("ip route | grep default", false);
        if (gatewayResult.IsSuccess)
        {
            var parts = gatewayResult.StandardOutput.Split(' ');
            var viaIndex = Array.IndexOf(parts, "via");
            if (viaIndex >= 0 && viaIndex + 1 < parts.Length)
            {
                gateway = parts[viaIndex + 1];
            }
        }

        var dnsResult = await _executor.ExecuteAsync("cat /etc/resolv.conf | grep nameserver", false);
        var dns = "";
        if (dnsResult.IsSuccess)
        {
            var dnsLines = dnsResult.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            dns = string.Join(", ", dnsLines.Select(l => l.Trim().Split(' ').LastOrDefault()).Where(s => !string.IsNullOrEmpty(s)));
        }

        return new NetworkConfig
        {
            Hostname = hostname,
            IpAddress = ipAddress,
            Netmask = "255.255.255.0",
            Gateway = gateway,
            DnsServers = dns,
            IsDhcp = true
        };
    }

    /// <summary>
    /// Null counts as single-line. Any control character, including newline, carriage return and
    /// tab, fails, which keeps a value from adding lines to the files written here.
    /// </summary>
    private static bool IsSingleLine(string? value) =>
        value == null || !value.Any(char.IsControl);

    public async Task<CommandResult> SetNetworkConfigAsync(NetworkConfig config)
    {
        // These fields are checked only for a static configuration, because the DHCP template does
        // not use them.
        if (!config.IsDhcp &&
            (!IsSingleLine(config.IpAddress) || !IsSingleLine(config.Netmask) ||
             !IsSingleLine(config.Gateway) || !IsSingleLine(config.DnsServers)))
        {
            return new CommandResult(1, "", "Invalid network configuration");
        }

        // The static template turns the comma-separated DNS list into space-separated form, so "a,
        // b" becomes "a  b".
        var interfacesContent = config.IsDhcp
            ? "auto lo\niface lo inet loopback\n\nauto eth0\niface eth0 inet dhcp"
            : $"auto lo\niface lo inet loopback\n\nauto eth0\niface eth0 inet static\n    address {config.IpAddress}\n    netmask {config.Netmask}\n    gateway {config.Gateway}\n    dns-nameservers {config.DnsServers.Replace(",", " ")}";

        // The whole file is replaced, and the restart result is what the caller sees.
        await _fileHandler.BackupFileAsync(NetworkInterfacesPath);
        await _fileHandler.WriteFileAsync(NetworkInterfacesPath, interfacesContent);
        
        var restartResult = await _executor.ExecuteSudoAsync("systemctl restart networking");
        
        return restartResult;
    }

    /// <summary>
    /// A missing file gives an empty list. Lines starting with '#' are skipped, and the alias is
    /// the last tab-separated field, so a line separated only by spaces returns the whole line.
    /// </summary>
    public async Task<IEnumerable<string>> GetAliasesAsync()
    {
        if (!await _fileHandler.FileExistsAsync(AvahiHostsPath))
        {
            return Enumerable.Empty<string>();
        }

        try
        {
            var content = await _fileHandler.ReadFileAsync(AvahiHostsPath);
            var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            
            // /etc/avahi/hosts format is "ip hostname" or "ip hostname.local"
            return lines
                .Where(line => !line.Trim().StartsWith('#') && !string.IsNullOrWhiteSpace(line))
                .Select(line =>
                {
                    var parts = line.Split('\t', StringSplitOptions.RemoveEmptyEntries);
                    return parts.LastOrDefault() ?? "";
                })
                .Where(hostname => !string.IsNullOrEmpty(hostname));
        }
        catch
        {
            return Enumerable.Empty<string>();
        }
    }

    public async Task<CommandResult> AddAliasAsync(string hostname, string ipAddress)
    {
        if (string.IsNullOrWhiteSpace(hostname))
        {
            return new CommandResult(1, "", "Hostname cannot be empty");
        }

        // Tabs count as control characters, so neither value can break the "ip<TAB>hostname"
        // layout.
        if (!IsSingleLine(hostname) || !IsSingleLine(ipAddress))
        {
            return new CommandResult(1, "", "Invalid alias");
        }

        var currentAliases = await GetAliasesAsync();
        // The duplicate check is an exact, case-sensitive match against the parsed aliases.
        if (currentAliases.Contains(hostname))
        {
            return new CommandResult(1, "", "Alias already exists");
        }

        // With no existing file, the new content is just the new entry.
        var currentContent = "";
        if (await _fileHandler.FileExistsAsync(AvahiHostsPath))
        {
            currentContent = await _fileHandler.ReadFileAsync(AvahiHostsPath);
        }

        await _fileHandler.BackupFileAsync(AvahiHostsPath);
        var newEntry = $"{ipAddress}\t{hostname}\n";
        await _fileHandler.WriteFileAsync(AvahiHostsPath, currentContent + newEntry);

        return new CommandResult(0, $"Alias {hostname} added successfully", "");
    }

    public async Task<CommandResult> RemoveAliasAsync(string hostname)
    {
        if (string.IsNullOrWhiteSpace(hostname))
        {
            return new CommandResult(1, "", "Hostname cannot be empty");
        }

        if (!await _fileHandler.FileExistsAsync(AvahiHostsPath))
        {
            return new CommandResult(1, "", "No aliases found");
        }

        var content = await _fileHandler.ReadFileAsync(AvahiHostsPath);
        await _fileHandler.BackupFileAsync(AvahiHostsPath);
        
        // Drops every line whose last tab field equals hostname, so duplicates are all removed. It
        // still reports success when nothing matched.
        var lines = content.Split('\n').Where(line =>
            (line.Split('\t', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "") != hostname);
        await _fileHandler.WriteFileAsync(AvahiHostsPath, string.Join("\n", lines));

        return new CommandResult(0, $"Alias {hostname} removed successfully", "");
    }
}
