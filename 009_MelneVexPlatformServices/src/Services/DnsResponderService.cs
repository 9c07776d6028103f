using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using MelneVex.Platform.Services.Abstractions;
using MelneVex.Platform.Services.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Embedded DNS responder for platform-managed DNS records.
/// Listens on configurable port and resolves queries for records stored in the database.
/// Unresolved queries are forwarded to the configured upstream DNS servers.
/// </summary>
public class DnsResponderService : BackgroundService
{
    private readonly ILogger<DnsResponderService> _logger;
    private readonly IConfiguration _configuration;
    private readonly ILanDomainProvider _lanDomainProvider;
    private readonly SystemConfigService? _systemConfig;
    private readonly IOptionsMonitor<DnsConfig> _dnsConfig;
    private readonly SemaphoreSlim _dbLock = new(1, 1);
    private readonly MelneVexDbContext _dbContext;
    private DnsServer? _dnsServer;

    public DnsResponderService(
        ILogger<DnsResponderService> logger,
        IConfiguration configuration,
        ILanDomainProvider lanDomainProvider,
        IOptionsMonitor<DnsConfig> dnsConfig,
        MelneVexDbContext dbContext,
        SystemConfigService? systemConfig = null)
    {
        _logger = logger;
        _configuration = configuration;
        _lanDomainProvider = lanDomainProvider;
        _dnsConfig = dnsConfig;
        _dbContext = dbContext;
        _systemConfig = systemConfig;

        // Subscribe to domain changes so the DNS updates when the user changes the domain via Settings UI
        _lanDomainProvider.DomainChanged += OnDomainChanged;

        // Resolve server IP for seeding. Prefer SystemConfigService DB value.
        var serverIp = ResolveServerIp();
        try
        {
            SeedDefaultRecordsAsync(serverIp).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // The database may be unreachable (degraded start); the program still starts and the
            // records are seeded on a later start.
            _logger.LogWarning(ex, "DnsResponder: could not seed the default records: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Resolve the server IP in priority order:
    ///   1. SystemConfigService.ServerIp (DB)
    ///   2. Configuration "Dns:ServerIp" / "System:ServerIp" (appsettings.json)
    ///   3. Auto-detect LAN IP
    ///   4. empty string - records seeded with empty IpAddress
    /// </summary>
    private string? ResolveServerIp()
    {
        // Priority 1: SystemConfigService DB (async - block on it since we need it before seeding)
        try
        {
            var dbIp = _systemConfig?.GetServerIp().GetAwaiter().GetResult();
            if (!string.IsNullOrWhiteSpace(dbIp))
            {
                _logger.LogInformation("DnsResponder: using ServerIp from SystemConfigService: {Ip}", dbIp);
                return dbIp.Trim();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "DnsResponder: SystemConfigService.ServerIp not available");
        }

        // Priority 2: appsettings.json
        var configIp = _configuration["Dns:ServerIp"];
        if (string.IsNullOrWhiteSpace(configIp))
            configIp = _configuration["System:ServerIp"];
        if (!string.IsNullOrWhiteSpace(configIp))
        {
            _logger.LogInformation("DnsResponder: using ServerIp from configuration: {Ip}", configIp);
            return configIp.Trim();
        }

        // Priority 3: auto-detect
        var autoDetected = AutoDetectLanIp();
        if (!string.IsNullOrEmpty(autoDetected))
        {
            _logger.LogInformation("DnsResponder: auto-detected LAN IP: {Ip}", autoDetected);
            return autoDetected;
        }

        _logger.LogWarning(
            "DnsResponder: no server IP could be resolved (no Dns:ServerIp config, no auto-detected LAN IP). "
            + "DNS records will be registered with empty IPs. "
            + "Set Dns:ServerIp in appsettings.json or via the setup wizard network step.");
        return "";
    }

    private static string AutoDetectLanIp()
        => LanIpHelper.AutoDetect() ?? "";

    private async Task SeedDefaultRecordsAsync(string? serverIp)
    {
        var domain = _lanDomainProvider.CurrentDomain;
        var adminHostname = _lanDomainProvider.AdminHostname;

        var defaultRecords = new[]
        {
            $"{adminHostname}.{domain}",
            $"sso.{domain}",
            $"apps.{domain}",
            domain
        };

        await _dbLock.WaitAsync();
        try
        {
            foreach (var hostname in defaultRecords)
            {
                var existing = await _dbContext.DnsRecords.FirstOrDefaultAsync(r => r.Hostname.ToLower() == hostname.ToLower());
                if (existing == null)
                {
                    _dbContext.DnsRecords.Add(new DnsRecord
                    {
                        Hostname = hostname,
                        IpAddress = serverIp,
                        IsManaged = true,
                        Source = "platform-default",
                        UpdatedAt = DateTime.UtcNow
                    });
                    _logger.LogDebug("Seeded DNS record: {Hostname} -> {Ip}", hostname, serverIp);
                }
                else if (existing.Source == "platform-default" && !string.IsNullOrEmpty(serverIp) && existing.IpAddress != serverIp)
                {
                    existing.IpAddress = serverIp;
                    existing.UpdatedAt = DateTime.UtcNow;
                    _logger.LogDebug("Updated DNS record: {Hostname} -> {Ip}", hostname, serverIp);
                }
            }
            await _dbContext.SaveChangesAsync();
        }
        finally
        {
            _dbLock.Release();
        }
    }

    public void AddRecord(string hostname, string ipAddress)
    {
        _dbLock.Wait();
        try
        {
            var existing = _dbContext.DnsRecords.FirstOrDefault(r => r.Hostname.ToLower() == hostname.ToLower());
            if (existing != null)
            {
                existing.IpAddress = ipAddress;
                existing.UpdatedAt = DateTime.UtcNow;
            }
            else
            {
                _dbContext.DnsRecords.Add(new DnsRecord
                {
                    Hostname = hostname,
                    IpAddress = ipAddress,
                    IsManaged = false,
                    Source = null,
                    UpdatedAt = DateTime.UtcNow
                });
            }
            _dbContext.SaveChanges();
            _logger.LogInformation("DNS record added: {Hostname} -> {Ip}", hostname, ipAddress);
        }
        finally
        {
            _dbLock.Release();
        }
    }

    public void RemoveRecord(string hostname)
    {
        _dbLock.Wait();
        try
        {
            var record = _dbContext.DnsRecords.FirstOrDefault(r => r.Hostname.ToLower() == hostname.ToLower());
            if (record != null)
            {
                _dbContext.DnsRecords.Remove(record);
                _dbContext.SaveChanges();
                _logger.LogInformation("DNS record removed: {Hostname}", hostname);
            }
        }
        finally
        {
            _dbLock.Release();
        }
    }

    public List<DnsRecordInfo> GetRecords()
    {
        _dbLock.Wait();
        try
        {
            return _dbContext.DnsRecords.OrderBy(r => r.Hostname)
                .Select(r => new DnsRecordInfo
                {
                    Hostname = r.Hostname,
                    IpAddress = r.IpAddress,
                    IsManaged = r.IsManaged,
                    Source = r.Source
                }).ToList();
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// <summary>
    /// Remove all records whose hostname is <paramref name="oldDomain"/> or ends with ".{oldDomain}".
    /// Called when the LAN domain changes so stale records from the old domain are cleaned up.
    /// </summary>
    public void RemoveRecordsForDomain(string oldDomain)
    {
        if (string.IsNullOrWhiteSpace(oldDomain)) return;

        _dbLock.Wait();
        try
        {
            var suffix = "." + oldDomain;
            var toRemove = _dbContext.DnsRecords
                .Where(r => r.Hostname == oldDomain || r.Hostname.EndsWith(suffix))
                .ToList();
            if (toRemove.Count > 0)
            {
                _dbContext.DnsRecords.RemoveRange(toRemove);
                _dbContext.SaveChanges();
                foreach (var rec in toRemove)
                    _logger.LogInformation("DNS record removed during domain migration: {Hostname}", rec.Hostname);
            }
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// <summary>
    /// Migrate platform-default DNS records from <paramref name="oldDomain"/> to
    /// <paramref name="newDomain"/> and ensure the new domain has entries. Also removes
    /// any stale records under the old domain.
    /// </summary>
    public void UpdateDefaultRecordsDomain(string oldDomain, string newDomain, string? serverIp)
    {
        if (string.IsNullOrWhiteSpace(oldDomain) || string.IsNullOrWhiteSpace(newDomain))
            return;
        if (string.Equals(oldDomain, newDomain, StringComparison.OrdinalIgnoreCase))
            return;

        _dbLock.Wait();
        try
        {
            var suffix = "." + oldDomain;
            var toRemove = _dbContext.DnsRecords
                .Where(r => r.Hostname == oldDomain || r.Hostname.EndsWith(suffix))
                .ToList();
            if (toRemove.Count > 0)
                _dbContext.DnsRecords.RemoveRange(toRemove);

            var adminHostname = _lanDomainProvider.AdminHostname;
            var ip = string.IsNullOrEmpty(serverIp) ? "" : serverIp;
            var newRecords = new[]
            {
                new DnsRecord { Hostname = $"{adminHostname}.{newDomain}", IpAddress = ip, IsManaged = true, Source = "platform-default", UpdatedAt = DateTime.UtcNow },
                new DnsRecord { Hostname = $"sso.{newDomain}", IpAddress = ip, IsManaged = true, Source = "platform-default", UpdatedAt = DateTime.UtcNow },
                new DnsRecord { Hostname = $"apps.{newDomain}", IpAddress = ip, IsManaged = true, Source = "platform-default", UpdatedAt = DateTime.UtcNow },
                new DnsRecord { Hostname = newDomain, IpAddress = ip, IsManaged = true, Source = "platform-default", UpdatedAt = DateTime.UtcNow }
            };
            foreach (var newRec in newRecords)
            {
                var existing = _dbContext.DnsRecords.FirstOrDefault(r => r.Hostname.ToLower() == newRec.Hostname.ToLower());
                if (existing == null)
                    _dbContext.DnsRecords.Add(newRec);
            }
            _dbContext.SaveChanges();
            _logger.LogInformation("DNS default records migrated from {OldDomain} to {NewDomain}", oldDomain, newDomain);
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// <summary>
    /// Handles LanDomainService.DomainChanged. Looks at the current managed records
    /// from the old domain (usually 4 per domain: admin.domain, sso.domain, apps.domain
    /// and the domain itself), then replaces them with records for the new domain using the
    /// CURRENT server IP (re-resolved fresh, not the startup-time IP).
    /// </summary>
    private void OnDomainChanged()
    {
        // Fire-and-forget - the event handler must be non-blocking since it's called
        // synchronously from LanDomainService.SetDomainAsync. Run the actual update
        // on a background task so the SetDomain HTTP response isn't delayed by DNS work.
        _ = OnDomainChangedAsync();
    }

    private async Task OnDomainChangedAsync()
    {
        try
        {
            // Find what the current managed records look like so we can tell which
            // domain the old set was for. Use the first managed record's hostname
            // and back out the base domain from it. If no managed records exist
            // (fresh install post-wizard), we can't identify the old domain and
            // just seed the new one.
            string? oldDomain = null;
            await _dbLock.WaitAsync();
            try
            {
                var managed = await _dbContext.DnsRecords
                    .Where(r => r.IsManaged && r.Source == "platform-default")
                    .ToListAsync();
                var sample = managed.FirstOrDefault(r => r.Hostname.Count(c => c == '.') >= 2);
                if (sample != null)
                {
                    // `admin.LiveTest.local` → `LiveTest.local` (strip
                    // the leading label). A hostname with only 1 dot like "LiveTest.local"
                    // is the base domain itself, not derivable.
                    var dot = sample.Hostname.IndexOf('.');
                    oldDomain = sample.Hostname[(dot + 1)..];
                }
            }
            finally
            {
                _dbLock.Release();
            }

            var newDomain = _lanDomainProvider.CurrentDomain;

            if (string.IsNullOrWhiteSpace(oldDomain))
            {
                _logger.LogInformation(
                    "DnsResponder: DomainChanged fired (new={NewDomain}) - no existing managed records, seeding defaults",
                    newDomain);
                await SeedDefaultRecordsAsync(ResolveServerIp());
                return;
            }

            if (string.Equals(oldDomain, newDomain, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug(
                    "DnsResponder: DomainChanged fired but old==new ({Domain}) - skipping",
                    newDomain);
                return;
            }

            var serverIp = ResolveServerIp();
            _logger.LogInformation(
                "DnsResponder: DomainChanged fired - migrating records from {Old} to {New}",
                oldDomain, newDomain);
            UpdateDefaultRecordsDomain(oldDomain, newDomain, serverIp);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "DnsResponder: failed to handle DomainChanged event");
        }
    }

    private List<UpstreamServer> ParseUpstreamServers(string? upstreamServers)
    {
        var servers = new List<UpstreamServer>();
        if (string.IsNullOrWhiteSpace(upstreamServers))
            return servers;

        foreach (var entry in upstreamServers.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = entry.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
                continue;

            var parts = trimmed.Split(':');
            if (parts.Length == 1)
            {
                // IP only, default port 53
                if (System.Net.IPAddress.TryParse(parts[0], out var ip))
                    servers.Add(new UpstreamServer { Address = ip, Port = 53 });
            }
            else if (parts.Length == 2)
            {
                if (System.Net.IPAddress.TryParse(parts[0], out var ip) &&
                    int.TryParse(parts[1], out var port))
                    servers.Add(new UpstreamServer { Address = ip, Port = port });
            }
        }

        return servers;
    }

    private async Task<DnsMessage?> ForwardToUpstreamAsync(DomainName name, RecordType recordType, RecordClass recordClass, List<UpstreamServer> upstreamServers)
    {
        if (upstreamServers.Any())
        {
            foreach (var server in upstreamServers)
            {
                try
                {
                    // The upstream's port goes to the transports (the int of DnsClient(address, int)
                    // is a query timeout); 10 s is the library's default timeout.
                    using var client = new DnsClient(new[] { server.Address },
                        new IClientTransport[] { new UdpClientTransport(server.Port), new TcpClientTransport(server.Port) }, true, 10000);
                    var response = await client.ResolveAsync(name, recordType, recordClass);
                    if (response != null && response.ReturnCode != ReturnCode.ServerFailure)
                        return response;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "DNS upstream lookup failed for {Domain} using {Server}", name, server.Address);
                }
            }
            _logger.LogWarning("All upstream DNS servers failed for {Domain}", name);
            return null;
        }

        // No custom upstream configured - use system resolver
        try
        {
            return await DnsClient.Default.ResolveAsync(name, recordType, recordClass);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DNS upstream lookup failed for {Domain} using system resolver", name);
            return null;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wait 5 seconds for the rest of the host to come up. The DNS responder
        // is optional infrastructure - if it can't start, the entire APP still works
        // (web UI, API, SignalR, everything). DNS is purely for client-side hostname
        // resolution, e.g. so a phone on the LAN can type "LiveTest.local" into a
        // browser and reach the server. If the operator is running on a host
        // where the port is already taken, or where Dns:Enabled=false, the
        // app should log a clear warning and continue, NOT crash or hang the host.
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var cfg = _dnsConfig.CurrentValue;
        if (!cfg.Enabled)
        {
            _logger.LogInformation(
                "DNS responder is disabled (Dns:Enabled=false). The app will run fine without it. "
                + "To enable DNS so LAN clients can resolve *.yourdomain, go to /network/dns-setup "
                + "or set Dns:Enabled=true in appsettings.json and restart.");
            // Sleep until shutdown.
            try { await Task.Delay(Timeout.Infinite, stoppingToken); } catch (OperationCanceledException) { }
            return;
        }

        try
        {
            // Ensure platform-default entries match the current domain and server IP
            await SeedDefaultRecordsAsync(ResolveServerIp());

            // Parse upstream servers
            var upstreamServers = ParseUpstreamServers(cfg.UpstreamServers);

            var port = cfg.ListenPort;
            var endPoint = new IPEndPoint(IPAddress.Any, port);
            _dnsServer = new DnsServer(new IServerTransport[] { new UdpServerTransport(endPoint, 10000), new TcpServerTransport(endPoint, 10000, 120000) });

            _dnsServer.QueryReceived += async (sender, e) =>
            {
                if (e.Query is not DnsMessage query)
                    return;

                var response = query.CreateResponseInstance();

                foreach (var question in query.Questions)
                {
                    var domainName = question.Name.ToString().TrimEnd('.');

                    // Look up in platform-managed records first
                    string? ipAddress;
                    await _dbLock.WaitAsync();
                    try
                    {
                        var record = await _dbContext.DnsRecords.FirstOrDefaultAsync(r => r.Hostname.ToLower() == domainName.ToLower());
                        ipAddress = record?.IpAddress;
                    }
                    finally
                    {
                        _dbLock.Release();
                    }

                    if (!string.IsNullOrEmpty(ipAddress))
                    {
                        var aRecord = new ARecord(question.Name, 300, IPAddress.Parse(ipAddress));
                        response.AnswerRecords.Add(aRecord);
                        _logger.LogDebug("DNS resolved: {Domain} -> {Ip}", domainName, ipAddress);
                    }
                    else
                    {
                        // Forward to upstream DNS servers
                        var upstreamResponse = await ForwardToUpstreamAsync(question.Name, question.RecordType, question.RecordClass, upstreamServers);
                        if (upstreamResponse != null)
                        {
                            foreach (var rec in upstreamResponse.AnswerRecords)
                                response.AnswerRecords.Add(rec);
                            foreach (var rec in upstreamResponse.AuthorityRecords)
                                response.AuthorityRecords.Add(rec);
                            foreach (var rec in upstreamResponse.AdditionalRecords)
                                response.AdditionalRecords.Add(rec);
                            response.ReturnCode = upstreamResponse.ReturnCode;
                        }
                    }
                }

                e.Response = response;
            };

            _dnsServer.Start();
            var upstreamDisplay = upstreamServers.Any()
                ? string.Join(", ", upstreamServers.Select(s => $"{s.Address}:{s.Port}"))
                : "(system default)";
            _logger.LogInformation("DNS responder started on port {Port}, upstream servers: {Upstream}", port, upstreamDisplay);

            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("DNS responder shutting down");
        }
        catch (System.Net.Sockets.SocketException ex) when (ex.SocketErrorCode == System.Net.Sockets.SocketError.AddressAlreadyInUse)
        {
            // Common cause: systemd-resolved stub listener on 127.0.0.53, or another DNS
            // server (dnsmasq, unbound, another instance of this service) already bound.
            // We do NOT crash - the rest of the app still works - we just log a helpful
            // message and let the service exit. To fix: change Dns:ListenPort to a
            // different port (e.g. 5354), or stop the conflicting service.
            var port = _dnsConfig.CurrentValue.ListenPort;
            _logger.LogError(ex, "DNS responder failed to bind port {Port}: address already in use. This is common when systemd-resolved, dnsmasq, or another DNS server is running. The app continues to work - LAN DNS resolution is the only thing affected. Fix: stop the conflicting service, or set Dns:ListenPort=5354 in appsettings.json.", port);
        }
        catch (System.Net.Sockets.SocketException ex) when (ex.SocketErrorCode == System.Net.Sockets.SocketError.AccessDenied)
        {
            var port = _dnsConfig.CurrentValue.ListenPort;
            _logger.LogError(ex, "DNS responder failed to bind port {Port}: access denied. Port {Port} is privileged. The app continues to work. Fix: set Dns:ListenPort=5354 in appsettings.json, or grant the melnevex user CAP_NET_BIND_SERVICE.", port, port);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "DNS responder failed to start");
        }
        finally
        {
            _dnsServer?.Stop();
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _dnsServer?.Stop();
        _logger.LogInformation("DNS responder stopped");
        await base.StopAsync(cancellationToken);
    }

    private class UpstreamServer
    {
        public System.Net.IPAddress Address { get; set; } = System.Net.IPAddress.None;
        public int Port { get; set; } = 53;
    }
}

public class DnsRecordInfo
{
    public string Hostname { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public bool IsManaged { get; set; }
    public string? Source { get; set; }
}
