/*
 * Registers the appliance's HTTP API on an endpoint route builder. It first delegates to the
 * grouped Map*Endpoints extensions, then maps inline minimal-API handlers. Each handler resolves a
 * service from dependency injection, makes one or a few calls on it and wraps the outcome in a
 * JSON or file result. The handlers hold no state of their own; all shared state lives in the
 * injected services, so each route is an independent thin adapter. Most routes require
 * authorization, a few are anonymous or carry no policy, and some add a license-tier guard that
 * short-circuits with its own result.
 */
using System.Text.Json;
using MelneVex.Licensing.Models;
using MelneVex.Platform.Services.Endpoints;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace MelneVex.Platform.Services;

/// <summary>
/// Maps all MelneVex Platform Service endpoints
/// </summary>
public static class AgentEndpointExtensions
{
    /// <summary>
    /// Maps all MelneVex Platform Service endpoints
    /// </summary>
    public static IEndpointRouteBuilder MapMelneVexAgentEndpoints(this IEndpointRouteBuilder endpoints, string? secretKey = null)
    {
        // License endpoints
        endpoints.MapLicenseEndpoints();

        // Network endpoints
        endpoints.MapNetworkEndpoints();

        // Infrastructure endpoints (ApiAudit, FirewallRules, MachineTags)
        endpoints.MapInfrastructureEndpoints();

        // SSO Registration endpoints
        endpoints.MapSsoRegistrationEndpoints();

        // System Config endpoints (storage root, LAN domain)
        endpoints.MapSystemConfigEndpoints();

        // Backup endpoints
        endpoints.MapBackupEndpoints();

        // Setup endpoints (first-run configuration)
        endpoints.MapSetupEndpoints();

        // Security endpoints (physical button permission, adaptive security)
        endpoints.MapSecurityEndpoints();

        // Health check (no lockout for pre-setup status)
        endpoints.MapGet("/health", () => Results.Ok(new { status = "ok", timestamp = DateTime.UtcNow }));

        // PostDeploy report endpoint (allow anonymous so clients can poll progress)
        endpoints.MapGet("/api/agent/postdeploy", (PostDeploySetupService svc) =>
        {
            // A null LastReport is treated as "not run yet" and answered with 503 rather than 404,
            // so a client polling during first boot gets a status it can retry on instead of a
            // missing-route error.
            var last = svc.LastReport;
            if (last == null)
                return Results.Json(new { ran = false, message = "PostDeploy has not completed yet; check /health or wait a moment." }, statusCode: 503);

            // Projects the report into an anonymous object with fixed camelCase keys, so the
            // service's report and step types are never serialized directly. Each step keeps only
            // its name, status, message and two timestamps.
            return Results.Ok(new {
                ran = true,
                succeeded = last.Succeeded,
                startedAt = last.StartedAt,
                finishedAt = last.FinishedAt,
                logFilePath = last.LogFilePath,
                jsonReportPath = last.JsonReportPath,
                steps = last.Steps.Select(s => new { name = s.Name, status = s.Status, message = s.Message, at = s.At, finishedAt = s.FinishedAt })
            });
        }).AllowAnonymous();

        // PostDeploy log file download (safe path check in endpoint)
        endpoints.MapGet("/api/agent/postdeploy/log", (PostDeploySetupService svc, string? format) =>
        {
            // Reads the same LastReport as the report route above, so the log and the JSON report
            // offered here always belong to the report that route shows.
            var last = svc.LastReport;
            if (last == null) return Results.NotFound(new { error = "No report available" });
            // The format comparison is lower-cased first, so "JSON" or "Json" also picks the JSON
            // report. Any other value, including an absent one, falls back to the plain-text log.
            var filePath = (format?.ToLowerInvariant() == "json") ? last.JsonReportPath : last.LogFilePath;
            // Existence is checked before the directory test below, so a missing file returns 404
            // with the path echoed back, even when that path lies outside the logs directory.
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath)) return Results.NotFound(new { error = "Log file not found", filePath });
            // ensure the file is within DataLogsDirectory
            var allowedBase = System.IO.Path.GetFullPath(svc.DataLogsDirectory);
            var full = System.IO.Path.GetFullPath(filePath);
            // The ordinal comparison is case-sensitive, so both paths must agree in letter case as
            // well as in their characters.
            if (!full.StartsWith(allowedBase, System.StringComparison.Ordinal)) return Results.BadRequest(new { error = "Path not under logs directory" });
            // Uses the same lower-cased format rule as the file choice above, so the content type
            // always matches the file that was picked.
            var contentType = (format?.ToLowerInvariant() == "json") ? "application/json" : "text/plain";
            // The download name is the file's own name, taken from the path that passed the checks
            // above.
            return Results.File(filePath, contentType, System.IO.Path.GetFileName(filePath));
        }).AllowAnonymous();

        // Auth check - rate-limited endpoint for checking authentication status
        endpoints.MapGet("/api/auth/check", () => 
            Results.Ok(new { authenticated = true, agent = "MelneVex.Platform.Services" }))
            .RequireRateLimiting("AuthPolicy");
        
        // OLED Display
        endpoints.MapPost("/api/oled/display", async (
            [FromBody] OledRequest req, 
            OledService oled) =>
        {
            // Line1 and Line2 go to the display exactly as received, with no validation here.
            // Success is reported as soon as DisplayAsync completes, and any exception it throws
            // propagates out of the handler.
            await oled.DisplayAsync(req.Line1, req.Line2);
            return Results.Ok(new { success = true });
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/oled/clear", async (OledService oled) =>
        {
            // Clears the display and reports success after ClearAsync finishes; this route takes
            // no body.
            await oled.ClearAsync();
            return Results.Ok(new { success = true });
        }).RequireAuthorization();
        
        // DNS Management
        endpoints.MapPost("/api/dns/register", async (
            [FromBody] DnsRegisterRequest req, 
            DnsService dns) =>
        {
            // The boolean from RegisterDomainAsync becomes the success flag. A failed registration
            // still answers 200, with success false, a pattern many routes below repeat.
            var result = await dns.RegisterDomainAsync(req.Domain, req.IpAddress);
            return Results.Ok(new { success = result });
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/dns/unregister", async (
            [FromBody] DnsUnregisterRequest req, 
            DnsService dns) =>
        {
            // Unregistering needs only the domain name; no IP is involved.
            var result = await dns.UnregisterDomainAsync(req.Domain);
            return Results.Ok(new { success = result });
        }).RequireAuthorization();
        
        endpoints.MapGet("/api/dns/list", (DnsService dns) =>
        {
            // GetRegisteredDomains is synchronous, so the route has no async lambda.
            var domains = dns.GetRegisteredDomains();
            return Results.Ok(domains);
        }).RequireAuthorization();
        
        // DNS Responder (mDNS simulation for platform-services-owned records)
        endpoints.MapGet("/api/dns/records", (DnsResponderService dnsResponder) =>
        {
            // These records come from DnsResponderService, a separate service from the DnsService
            // used by the /api/dns/register routes above.
            var records = dnsResponder.GetRecords();
            return Results.Ok(records);
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/dns/records", (
            [FromBody] DnsResponderRecordRequest req, 
            DnsResponderService dnsResponder) =>
        {
            // Both fields must be non-empty and not whitespace-only; otherwise the request is
            // rejected with 400 before AddRecord is called.
            if (string.IsNullOrWhiteSpace(req.Hostname) || string.IsNullOrWhiteSpace(req.IpAddress))
                return Results.BadRequest(new { error = "Hostname and IpAddress are required" });
            
            // AddRecord returns nothing, so success is reported unconditionally once it returns
            // without throwing.
            dnsResponder.AddRecord(req.Hostname, req.IpAddress);
            return Results.Ok(new { success = true });
        }).RequireAuthorization();
        
        // The hostname comes from the query string and is declared non-nullable, so minimal-API
        // binding rejects a request that omits it.
        endpoints.MapDelete("/api/dns/records", (
            [FromQuery] string hostname, 
            DnsResponderService dnsResponder) =>
        {
            // A hostname that is present but empty or whitespace is answered with 400 before
            // RemoveRecord runs.
            if (string.IsNullOrWhiteSpace(hostname))
                return Results.BadRequest(new { error = "Hostname is required" });
            
            dnsResponder.RemoveRecord(hostname);
            return Results.Ok(new { success = true });
        }).RequireAuthorization();
        
        // System Stats
        endpoints.MapGet("/api/system/stats", (SystemService system) =>
        {
            // Two stats routes draw on different services: GetStats from SystemService here,
            // GetSnapshot from SystemStatsService on the next route.
            var stats = system.GetStats();
            return Results.Ok(stats);
        }).RequireAuthorization();

        endpoints.MapGet("/api/system/snapshot", (SystemStatsService systemStats) =>
        {
            var snapshot = systemStats.GetSnapshot();
            return Results.Ok(snapshot);
        }).RequireAuthorization();

        // Hardware audit (CPU temp, safety guard, timezone)
        endpoints.MapGet("/api/system/audit", async (HardwareAuditService audit, OledService oled) =>
        {
            // The audit runs synchronously, then its result is pushed to the OLED before the
            // response is sent. The HTTP reply therefore waits for the display call, and an
            // exception from it aborts the response.
            var result = audit.RunAudit();
            await oled.DisplayHardwareAuditAsync(result);
            return Results.Ok(result);
        }).RequireAuthorization();

        // API Audit (Enterprise: ring buffer of API calls, stats, ClearOldLogs)
        endpoints.MapGet("/api/system/apiaudit", async (ApiAuditService audit, LicenseService license, [FromQuery] int? count) =>
        {
            // RequireEnterprise returns null when the license allows the call. Otherwise it
            // returns a ready result, which is returned as-is so the audit service is never
            // queried.
            var guard = LicenseEnforcement.RequireEnterprise(license);
            if (guard != null) return guard;
            // When count is omitted, 100 recent calls are requested.
            var logs = await audit.GetRecentCallsAsync(count ?? 100);
            return Results.Ok(logs);
        }).RequireAuthorization();
        endpoints.MapGet("/api/system/apiaudit/stats", async (ApiAuditService audit, LicenseService license, [FromQuery] DateTime? from, [FromQuery] DateTime? to) =>
        {
            // Uses the same enterprise guard as the list route. Both from and to are optional and
            // are passed on as null when absent.
            var guard = LicenseEnforcement.RequireEnterprise(license);
            if (guard != null) return guard;
            var stats = await audit.GetStatsAsync(from, to);
            return Results.Ok(stats);
        }).RequireAuthorization();
        endpoints.MapDelete("/api/system/apiaudit", async (ApiAuditService audit, [FromQuery] int? olderThanDays) =>
        {
            // The cutoff is now minus olderThanDays, defaulting to 30. For example,
            // olderThanDays=7 clears entries before UtcNow minus 7 days, and that cutoff is echoed
            // back as clearedBefore.
            var before = DateTime.UtcNow.AddDays(-(olderThanDays ?? 30));
            await audit.ClearOldLogsAsync(before);
            return Results.Ok(new { success = true, clearedBefore = before });
        }).RequireAuthorization();

        endpoints.MapPost("/api/system/shutdown", (SystemService system) =>
        {
            // Shutdown is called synchronously and the reply is built after it returns, so the
            // message only says the shutdown was initiated.
            system.Shutdown();
            return Results.Ok(new { message = "System shutdown initiated" });
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/system/restart", (SystemService system) =>
        {
            // Works like the shutdown route: Restart is called and an "initiated" message follows
            // once it returns.
            system.Restart();
            return Results.Ok(new { message = "System restart initiated" });
        }).RequireAuthorization();
        
        // App Discovery
        endpoints.MapGet("/api/apps/discover", async (AppDiscoveryService discovery) =>
        {
            // The discover route awaits DiscoverAppsAsync, while the list route below calls the
            // synchronous DiscoverAppsSimple; the two may return different results.
            var apps = await discovery.DiscoverAppsAsync();
            return Results.Ok(apps);
        }).RequireAuthorization();
        
        endpoints.MapGet("/api/apps/list", (AppDiscoveryService discovery) =>
        {
            var apps = discovery.DiscoverAppsSimple();
            return Results.Ok(apps);
        }).RequireAuthorization();
        
        // Proxy Route Management
        endpoints.MapPost("/api/proxy/route", (
            [FromBody] AddProxyRouteRequest req, 
            IProxyRouteService proxy) =>
        {
            // AppId, Host and Destination are passed to the proxy service unchecked, and success
            // is reported once AddAppRoute returns.
            proxy.AddAppRoute(req.AppId, req.Host, req.Destination);
            return Results.Ok(new { success = true });
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/proxy/remove", (
            [FromBody] RemoveRouteRequest req, 
            IProxyRouteService proxy) =>
        {
            // Routes are removed by AppId alone, so the same id used when adding is the key.
            proxy.RemoveAppRoute(req.AppId);
            return Results.Ok(new { success = true });
        }).RequireAuthorization();
        
        endpoints.MapGet("/api/proxy/routes", (IProxyRouteService proxy) =>
        {
            // Returns whatever GetRoutes produces, serialized as-is.
            var routes = proxy.GetRoutes();
            return Results.Ok(routes);
        }).RequireAuthorization();
        
        // Network Interfaces
        endpoints.MapGet("/api/network/interfaces", async (NetworkService network) =>
        {
            // Interfaces are returned straight from NetworkService without reshaping.
            var interfaces = await network.GetNetworkInterfacesAsync();
            return Results.Ok(interfaces);
        }).RequireAuthorization();
        
        // Dnsmasq Configuration
        endpoints.MapGet("/api/network/dnsmasq/config", async (NetworkService network) =>
        {
            // The raw config text is wrapped as { content }, the same field name the update route
            // reads back from its request body.
            var config = await network.GetDnsmasqConfigAsync();
            return Results.Ok(new { content = config });
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/network/dnsmasq/config", async (
            [FromBody] UpdateDnsmasqConfigRequest req, 
            NetworkService network) =>
        {
            // Writes the supplied content as the dnsmasq configuration. Reloading is a separate
            // route and a separate failsafe action type.
            var result = await network.UpdateDnsmasqConfigAsync(req.Content);
            return Results.Ok(new { success = result });
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/network/dnsmasq/reload", async (NetworkService network) =>
        {
            // Success reflects the boolean from ReloadDnsmasqAsync; a failed reload still answers
            // 200.
            var result = await network.ReloadDnsmasqAsync();
            return Results.Ok(new { success = result });
        }).RequireAuthorization();
        
        // DNS Entries
        endpoints.MapGet("/api/network/dns/entries", async (NetworkService network) =>
        {
            // DNS entries are read through NetworkService, apart from the DnsService and
            // DnsResponderService routes above.
            var entries = await network.GetDnsEntriesAsync();
            return Results.Ok(entries);
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/network/dns/entries", async (
            [FromBody] AddDnsEntryRequest req, 
            NetworkService network) =>
        {
            // AddDnsEntryAsync takes the IP first and the hostname second; the request fields are
            // passed in that order.
            var result = await network.AddDnsEntryAsync(req.IpAddress, req.Hostname);
            return Results.Ok(new { success = result });
        }).RequireAuthorization();
        
        endpoints.MapDelete("/api/network/dns/entries/{hostname}", async (
            string hostname, 
            NetworkService network) =>
        {
            // The hostname to remove is taken from the route segment, not from a body.
            var result = await network.RemoveDnsEntryAsync(hostname);
            return Results.Ok(new { success = result });
        }).RequireAuthorization();
        
        // mDNS Management
        endpoints.MapGet("/api/network/mdns/status", async (NetworkService network) =>
        {
            // Reports mDNS state as { enabled } with the boolean from IsMdnsEnabledAsync.
            var enabled = await network.IsMdnsEnabledAsync();
            return Results.Ok(new { enabled });
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/network/mdns/enable", async (NetworkService network) =>
        {
            // Enable and disable each report the service's boolean as success.
            var result = await network.EnableMdnsAsync();
            return Results.Ok(new { success = result });
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/network/mdns/disable", async (NetworkService network) =>
        {
            var result = await network.DisableMdnsAsync();
            return Results.Ok(new { success = result });
        }).RequireAuthorization();
        
        // Network Failsafe
        endpoints.MapPost("/api/network/failsafe/apply", async (
            [FromBody] NetworkFailsafeApplyRequest req, 
            NetworkService network) =>
        {
            // Hands a description and a delegate to ApplyWithFailsafeAsync. The delegate runs the
            // requested actions in order, and its boolean tells the failsafe whether applying them
            // succeeded. The failsafe's result object is returned unchanged with 200.
            var result = await network.ApplyWithFailsafeAsync(req.Description, async () =>
            {
                // Apply the actions
                foreach (var action in req.Actions)
                {
                    // Action types are matched by exact, case-sensitive string comparison. A type
                    // that matches none of the branches is skipped silently and does not count as
                    // a failure.
                    if (action.Type == "reload-dnsmasq")
                    {
                        var res = await network.ReloadDnsmasqAsync();
                        // Every branch stops the loop at the first action that reports false, so
                        // later actions never run and false is handed back to
                        // ApplyWithFailsafeAsync.
                        if (!res) return false;
                    }
                    else if (action.Type == "update-dnsmasq-config")
                    {
                        // A missing Content becomes an empty string, so this action writes an
                        // empty configuration rather than failing.
                        var res = await network.UpdateDnsmasqConfigAsync(action.Content ?? "");
                        if (!res) return false;
                    }
                    else if (action.Type == "add-dns-entry")
                    {
                        var res = await network.AddDnsEntryAsync(action.IpAddress ?? "127.0.0.1", action.Hostname ?? "");
                        if (!res) return false;
                    }
                    else if (action.Type == "remove-dns-entry")
                    {
                        // A missing Hostname becomes an empty string before it reaches
                        // RemoveDnsEntryAsync.
                        var res = await network.RemoveDnsEntryAsync(action.Hostname ?? "");
                        if (!res) return false;
                    }
                    else if (action.Type == "enable-mdns")
                    {
                        var res = await network.EnableMdnsAsync();
                        if (!res) return false;
                    }
                    else if (action.Type == "disable-mdns")
                    {
                        var res = await network.DisableMdnsAsync();
                        if (!res) return false;
                    }
                }
                // Reached when every action succeeded or was skipped. An empty Actions list also
                // returns true.
                return true;
            });
            
            return Results.Ok(result);
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/network/failsafe/confirm/{backupId}", async (
            string backupId,
            NetworkService network) =>
        {
            // Confirms one specific change by the backup id in the route. Success is reported
            // unconditionally once ConfirmChangeAsync returns.
            await network.ConfirmChangeAsync(backupId);
            return Results.Ok(new { success = true });
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/network/failsafe/rollback/{backupId}", async (
            string backupId,
            NetworkService network) =>
        {
            // Rolls back the change tied to backupId, and the service's boolean becomes the
            // success flag.
            var result = await network.RollbackAsync(backupId);
            return Results.Ok(new { success = result });
        }).RequireAuthorization();
        
        endpoints.MapGet("/api/network/failsafe/backups", async (NetworkService network) =>
        {
            // Lists the backups whose ids the confirm and rollback routes above take.
            var backups = await network.ListBackupsAsync();
            return Results.Ok(backups);
        }).RequireAuthorization();
        
        // NetworkManager Failsafe (P2-6)
        endpoints.MapGet("/api/network/failsafe/status", async (NetworkService network) =>
        {
            // The following three routes act on the latest pending change and need no backup id,
            // unlike the /{backupId} routes above.
            var status = await network.GetFailsafeStatusAsync();
            return Results.Ok(status);
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/network/failsafe/confirm", async (NetworkService network) =>
        {
            await network.ConfirmLatestChangeAsync();
            return Results.Ok(new { message = "Changes confirmed" });
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/network/failsafe/rollback", async (NetworkService network) =>
        {
            // The message is chosen from the result: false is reported as there being no pending
            // change to roll back.
            var result = await network.RollbackLatestChangeAsync();
            return Results.Ok(new { success = result, message = result ? "Changes rolled back" : "No pending changes to rollback" });
        }).RequireAuthorization();
        
        // Disk Health & SMART (P3-1)
        endpoints.MapGet("/api/disk/list", async (DiskHealthService diskHealth) =>
        {
            // Disk listing and health data come from DiskHealthService and are returned unchanged.
            var disks = await diskHealth.GetDisksAsync();
            return Results.Ok(disks);
        }).RequireAuthorization();
        
        endpoints.MapGet("/api/disk/smart/{device}", async (string device, DiskHealthService diskHealth) =>
        {
            // The device name comes from the route. A null result from GetSmartDataAsync is
            // answered with 404.
            var smartData = await diskHealth.GetSmartDataAsync(device);
            if (smartData == null) return Results.NotFound(new { error = "Device not found" });
            return Results.Ok(smartData);
        }).RequireAuthorization();
        
        endpoints.MapGet("/api/disk/health", async (DiskHealthService diskHealth) =>
        {
            var health = await diskHealth.GetAllDiskHealthAsync();
            return Results.Ok(health);
        }).RequireAuthorization();
        
        endpoints.MapGet("/api/disk/alerts", async (DiskHealthService diskHealth) =>
        {
            // Returns the alert object from CheckDiskHealthAlertsAsync as-is, whatever its
            // contents.
            var alert = await diskHealth.CheckDiskHealthAlertsAsync();
            return Results.Ok(alert);
        }).RequireAuthorization();
        
        // Tailscale VPN (P3-3)
        endpoints.MapGet("/api/tailscale/status", async (TailscaleService tailscale) =>
        {
            // Status is open to any authorized caller, while connect and disconnect below also
            // require the business-pro license tier.
            var status = await tailscale.GetStatusAsync();
            return Results.Ok(status);
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/tailscale/connect", async (TailscaleService tailscale, LicenseService license) =>
        {
            // RequireBusinessPro follows the same contract as the enterprise guard: null lets the
            // call through, and anything else is returned immediately.
            var guard = LicenseEnforcement.RequireBusinessPro(license);
            if (guard != null) return guard;
            var result = await tailscale.ConnectAsync();
            return Results.Ok(new { success = result });
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/tailscale/disconnect", async (TailscaleService tailscale, LicenseService license) =>
        {
            // Applies the same tier guard before disconnecting.
            var guard = LicenseEnforcement.RequireBusinessPro(license);
            if (guard != null) return guard;
            var result = await tailscale.DisconnectAsync();
            return Results.Ok(new { success = result });
        }).RequireAuthorization();

        // Diagnostic endpoint to check static files
        endpoints.MapGet("/api/diagnostic/staticfiles", (IWebHostEnvironment env) =>
        {
            // Reports on the web root and its _content folder, returned as a nested dictionary.
            var webRoot = env.WebRootPath;
            var contentPath = Path.Combine(webRoot, "_content");
            
            var result = new Dictionary<string, object>
            {
                ["WebRootPath"] = webRoot,
                ["WebRootExists"] = Directory.Exists(webRoot),
                ["ContentPath"] = contentPath,
                ["ContentExists"] = Directory.Exists(contentPath)
            };
            
            if (Directory.Exists(contentPath))
            {
                // GetDirectories lists only the immediate subfolders of _content; deeper levels
                // are not walked.
                var directories = Directory.GetDirectories(contentPath);
                var dirEntries = new List<object>();
                
                foreach (var dir in directories)
                {
                    var dirEntry = new Dictionary<string, object>
                    {
                        ["Name"] = Path.GetFileName(dir),
                        ["FullPath"] = dir,
                        ["Exists"] = Directory.Exists(dir)
                    };
                    
                    if (Directory.Exists(dir))
                    {
                        // GetFiles is non-recursive, so each entry lists only the files directly
                        // inside that subfolder. Each file's size is its length in bytes.
                        var files = Directory.GetFiles(dir);
                        var fileEntries = new List<object>();
                        foreach (var file in files)
                        {
                            fileEntries.Add(new Dictionary<string, object>
                            {
                                ["Name"] = Path.GetFileName(file),
                                ["FullPath"] = file,
                                ["Size"] = new FileInfo(file).Length
                            });
                        }
                        dirEntry["Files"] = fileEntries;
                    }
                    
                    dirEntries.Add(dirEntry);
                }
                
                // The ContentDirectories key exists only when _content exists, so callers must
                // treat it as optional.
                result["ContentDirectories"] = dirEntries;
            }
            
            return Results.Ok(result);
        }).RequireAuthorization();

        // Updates & Version
        endpoints.MapGet("/api/system/version", async (UpdateService updateService) =>
        {
            // The current version is wrapped as { version }.
            var version = await updateService.GetCurrentVersionAsync();
            return Results.Ok(new { version });
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/updates/stage", async (IFormFile? file, UpdateService updateService) =>
        {
            // The package comes as the multipart file "file" and is staged under its version; the
            // status from StageFromFileAsync is returned with 200, as apply does, also when it
            // says the package was refused. A form without the file is rejected with 400.
            if (file is null)
                return Results.BadRequest(new { error = "An update package is required (multipart file \"file\")" });
            await using var package = file.OpenReadStream();
            var status = await updateService.StageFromFileAsync(package, file.FileName);
            return Results.Ok(status);
        }).RequireAuthorization().DisableAntiforgery();

        endpoints.MapPost("/api/updates/check", async (UpdateService updateService) =>
        {
            // Checking for updates is a POST and returns the service's update info unchanged.
            var updateInfo = await updateService.CheckForUpdatesAsync();
            return Results.Ok(updateInfo);
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/updates/apply", async (UpdateService updateService) =>
        {
            // Applying an update returns the status object from ApplyUpdateAsync with 200,
            // whatever that status says.
            var status = await updateService.ApplyUpdateAsync();
            return Results.Ok(status);
        }).RequireAuthorization();
        
        endpoints.MapGet("/api/updates/history", async (UpdateService updateService) =>
        {
            // Returns the update history list as produced by the service.
            var history = await updateService.GetUpdateHistoryAsync();
            return Results.Ok(history);
        }).RequireAuthorization();

        // System Config (Storage Root, LAN Domain)
        endpoints.MapGet("/api/system/config", (SystemConfigService configService) =>
        {
            // Returns the whole system configuration object unchanged.
            var config = configService.GetConfig();
            return Results.Ok(config);
        }).RequireAuthorization();
        
        endpoints.MapPut("/api/system/config/storage-root", (
            [FromBody] UpdateStorageRootRequest req, 
            SystemConfigService configService) =>
        {
            // A storage root that is missing, empty or whitespace is rejected with 400 before the
            // config service sees it.
            if (string.IsNullOrWhiteSpace(req.StorageRoot))
                return Results.BadRequest(new { error = "StorageRoot is required" });
            
            configService.UpdateStorageRoot(req.StorageRoot);
            return Results.Ok(new { success = true });
        }).RequireAuthorization();

        endpoints.MapPut("/api/system/config/lan-domain", (
            [FromBody] UpdateLanDomainRequest req,
            SystemConfigService configService) =>
        {
            // Uses the same non-whitespace rule for the LAN domain.
            if (string.IsNullOrWhiteSpace(req.BaseLanDomain))
                return Results.BadRequest(new { error = "BaseLanDomain is required" });
            
            configService.UpdateBaseLanDomain(req.BaseLanDomain);
            return Results.Ok(new { success = true });
        }).RequireAuthorization();

        endpoints.MapPut("/api/system/config/server-ip", (
            [FromBody] UpdateServerIpRequest req,
            SystemConfigService configService) =>
        {
            // Unlike the two routes above, this one has no validation: a null ServerIp becomes an
            // empty string and is passed to UpdateServerIp.
            configService.UpdateServerIp(req.ServerIp ?? "");
            return Results.Ok(new { success = true });
        }).RequireAuthorization();
        
        endpoints.MapPost("/api/system/config/reset", (SystemConfigService configService) =>
        {
            // Resets the configuration through ResetToDefaults with no arguments and reports
            // success once it returns.
            configService.ResetToDefaults();
            return Results.Ok(new { success = true });
        }).RequireAuthorization();

        // Physical Button Permission (P1-1)
        endpoints.MapPost("/api/hardware/permission/request", (PhysicalPermissionRequestDto req, PhysicalPermissionService permission) =>
        {
            // The request body binds to the DTO without an explicit attribute, and OperationId is
            // echoed back so the caller can poll the check route with it.
            var result = permission.RequestPermission(req.OperationId, req.Description);
            return Results.Ok(new { success = result, operationId = req.OperationId });
        }).RequireAuthorization();

        endpoints.MapGet("/api/hardware/permission/check", (string operationId, PhysicalPermissionService permission) =>
        {
            // operationId comes from the query string, and the service's result is returned
            // unchanged.
            var result = permission.CheckPermission(operationId);
            return Results.Ok(result);
        }).RequireAuthorization();

        endpoints.MapPost("/api/hardware/permission/grant", (PhysicalPermissionGrantDto req, PhysicalPermissionService permission) =>
        {
            // Grants by OperationId and echoes it back with the service's boolean.
            var result = permission.GrantPermission(req.OperationId);
            return Results.Ok(new { success = result, operationId = req.OperationId });
        }).RequireAuthorization();

        // Adaptive Security Level (P1-2)
        endpoints.MapGet("/api/security/level", (string? clientIp, AdaptiveSecurityService security) =>
        {
            // clientIp is an optional query value passed to both calls, null included. The two
            // levels are rendered by their ToString names.
            var level = security.GetSecurityLevel(clientIp);
            var requiredAuth = security.GetRequiredAuthLevel(clientIp);
            return Results.Ok(new { clientIp, level = level.ToString(), authLevel = requiredAuth.ToString() });
        }).RequireAuthorization();

        endpoints.MapGet("/api/security/config", (AdaptiveSecurityService security) =>
        {
            // Returns the adaptive-security config from GetConfig unchanged.
            var config = security.GetConfig();
            return Results.Ok(config);
        }).RequireAuthorization();

        endpoints.MapPut("/api/security/config", (AdaptiveSecurityConfigDto config, AdaptiveSecurityService security) =>
        {
            // The posted DTO replaces the config through UpdateConfig, and success follows once
            // the call returns.
            security.UpdateConfig(config);
            return Results.Ok(new { success = true });
        }).RequireAuthorization();


        // ============================================
        // Certificate Authority endpoints
        // ============================================

        // GET /api/ca/info - CA certificate info
        endpoints.MapGet("/api/ca/info", (LocalCaService ca) =>
        {
            // Returns the CA info object from GetCaInfo.
            var info = ca.GetCaInfo();
            return Results.Ok(info);
        }).RequireAuthorization();

        // GET /api/ca/root-cert - Download root CA certificate (public, no auth needed)
        endpoints.MapGet("/api/ca/root-cert", (LocalCaService ca) =>
        {
            // An empty DER array is treated as an uninitialized CA and answered with 404. This
            // route carries no RequireAuthorization of its own.
            var derBytes = ca.GetRootCaDerBytes();
            if (derBytes.Length == 0)
                return Results.NotFound(new { error = "Root CA not initialized" });

            // Sent as a file with the X.509 CA content type and a fixed download name, so browsers
            // offer to save or install it.
            return Results.File(derBytes,
                contentType: "application/x-x509-ca-cert",
                fileDownloadName: "MelneVex-Root-CA.crt");
        }); // AllowAnonymous - setup scripts need this

        // GET /api/ca/root-cert.pem - PEM format
        endpoints.MapGet("/api/ca/root-cert.pem", (LocalCaService ca) =>
        {
            // A null or empty PEM string is answered with 404; otherwise the PEM text is sent
            // under the PEM content type.
            var pem = ca.GetRootCaPem();
            if (string.IsNullOrEmpty(pem))
                return Results.NotFound(new { error = "Root CA not initialized" });

            return Results.Content(pem, "application/x-pem-file");
        });

        // GET /api/ca/install - Setup script for clients
        endpoints.MapGet("/api/ca/install", (HttpContext ctx, LocalCaService ca) =>
        {
            // The User-Agent is lower-cased so the substring tests below ignore letter case. A
            // missing header gives an empty string, which matches nothing and falls to the Linux
            // script.
            var userAgent = ctx.Request.Headers.UserAgent.ToString().ToLowerInvariant();

            // Windows is tested first, so a user agent containing both "windows" and "mac" gets
            // the PowerShell script. "darwin" also selects the macOS script.
            var isWindows = userAgent.Contains("windows");
            var isMac = userAgent.Contains("mac") || userAgent.Contains("darwin");

            // The base URL is built from the request's own scheme and Host header, so the script
            // downloads the certificate from the same origin the client used. It is escaped below
            // because it is spliced into quoted literals.
            var baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";

            string script;
            if (isWindows)
            {
                // The URL sits in a PowerShell single-quoted string, hence the PowerShell escaper.
                // The script saves the certificate under the user profile and imports it into the
                // LocalMachine Root store, which requires an elevated session.
                script = @"# Run this in PowerShell as Administrator
$url = '" + EscapePowerShellSingleQuoted(baseUrl) + @"/api/ca/root-cert'
$path = Join-Path $env:USERPROFILE 'MelneVex-Root-CA.crt'
Invoke-WebRequest -Uri $url -OutFile $path -UseBasicParsing
Import-Certificate -FilePath $path -CertStoreLocation Cert:\LocalMachine\Root
Write-Host 'MelneVex Root CA installed. You may need to restart your browser.' -ForegroundColor Green
";
            }
            else if (isMac)
            {
                // The URL sits in a POSIX single-quoted string, hence the shell escaper. Process
                // substitution feeds the downloaded certificate straight to the keychain command
                // without writing a file.
                script = @"#!/bin/bash
# macOS install
sudo security add-trusted-cert -d -r trustRoot \
    -k /Library/Keychains/System.keychain \
    <(curl -sL '" + EscapeShellSingleQuoted(baseUrl) + @"/api/ca/root-cert')
echo 'MelneVex Root CA installed. Restart your browser.'
";
            }
            else
            {
                // Linux - get distribution info
                script = @"#!/bin/bash
# Linux install - auto-detects distro
set -e
URL='" + EscapeShellSingleQuoted(baseUrl) + @"/api/ca/root-cert'
TMP=$(mktemp)
curl -sLo ""$TMP"" ""$URL""

if command -v update-ca-certificates &>/dev/null; then
    # Debian/Ubuntu
    sudo cp ""$TMP"" /usr/local/share/ca-certificates/melnevex-root-ca.crt
    sudo update-ca-certificates
elif command -v update-ca-trust &>/dev/null; then
    # RHEL/Fedora
    sudo cp ""$TMP"" /etc/pki/ca-trust/source/anchors/melnevex-root-ca.crt
    sudo update-ca-trust extract
elif command -v trust &>/dev/null; then
    # Arch
    sudo trust anchor ""$TMP""
else
    echo 'Could not detect package manager. Manually copy to your OS trust store.'
    echo ""Cert saved at: $TMP""
    exit 1
fi

rm -f ""$TMP""
echo 'MelneVex Root CA installed. Restart your browser.'
";
            }

            // Every script is returned as plain text for the client to run; nothing is executed on
            // the server.
            return Results.Content(script, "text/plain");
        });

        // GET /api/ca/fingerprint - For TOFU verification
        endpoints.MapGet("/api/ca/fingerprint", (LocalCaService ca) =>
        {
            // Reuses GetCaInfo and renames its fields to snake_case keys for clients that check
            // the certificate fingerprint on first use.
            var info = ca.GetCaInfo();
            return Results.Ok(new
            {
                thumbprint_sha256 = info.Thumbprint,
                subject = info.Subject,
                valid_from = info.NotBefore,
                valid_until = info.NotAfter
            });
        });

        // POST /api/ca/issue - Issue leaf certificate manually
        endpoints.MapPost("/api/ca/issue", async (
            [FromBody] IssueCertRequest req,
            LocalCaService ca) =>
        {
            try
            {
                // Hostname and ValidityDays are passed through unvalidated. Any exception the
                // service throws is caught below and turned into a 400 carrying its message.
                await ca.IssueLeafCertificateAsync(req.Hostname, req.ValidityDays);
                return Results.Ok(new { success = true });
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).RequireAuthorization();

        // GET /api/ca/issued - List issued certificates
        endpoints.MapGet("/api/ca/issued", async (LocalCaService ca) =>
        {
            // Returns the list of issued certificates from the service.
            var certs = await ca.GetIssuedCertificatesAsync();
            return Results.Ok(certs);
        }).RequireAuthorization();

        // DELETE /api/ca/issued/{filename} - Revoke certificate
        endpoints.MapDelete("/api/ca/issued/{filename}", (string filename, LocalCaService ca) =>
        {
            // The filename comes from the route. A false result from RevokeCertificate is reported
            // as 404 "Certificate not found".
            var result = ca.RevokeCertificate(filename);
            if (!result)
                return Results.NotFound(new { error = "Certificate not found" });
            return Results.Ok(new { success = true });
        }).RequireAuthorization();


        // ============================================
        // Storage Management endpoints (P3-6)
        // ============================================

        endpoints.MapGet("/api/storage/disks", (StorageService storage) =>
        {
            // Disk scanning here is synchronous, unlike the usage query on the next route.
            var disks = storage.ScanAvailableDisks();
            return Results.Ok(disks);
        }).RequireAuthorization();

        endpoints.MapGet("/api/storage/usage", async (StorageService storage) =>
        {
            var usage = await storage.GetStorageUsageAsync();
            return Results.Ok(usage);
        }).RequireAuthorization();

        endpoints.MapPost("/api/storage/ensure-app-dirs", async (
            [FromQuery] string appId,
            StorageService storage) =>
        {
            // appId comes from the query string, and empty or whitespace values get 400 before any
            // directory work.
            if (string.IsNullOrWhiteSpace(appId))
                return Results.BadRequest(new { error = "appId is required" });

            await storage.EnsureAppDirectoryStructureAsync(appId);
            return Results.Ok(new { success = true });
        }).RequireAuthorization();

        endpoints.MapDelete("/api/storage/app-dirs", async (
            [FromQuery] string appId,
            StorageService storage) =>
        {
            if (string.IsNullOrWhiteSpace(appId))
                return Results.BadRequest(new { error = "appId is required" });

            // Uses the same appId rule as the ensure route, then removes the app's directory
            // structure.
            await storage.RemoveAppDirectoryStructureAsync(appId);
            return Results.Ok(new { success = true });
        }).RequireAuthorization();

        // ============================================
        // Docker App Store endpoints
        // ============================================

        endpoints.MapPost("/api/apps/store/deploy", async (
            [FromBody] AppDeployRequest req,
            IAppDeployer deployment) =>
        {
            // Both AppId and ComposeTemplate are checked in that order, and the first one missing
            // decides the error message.
            if (string.IsNullOrWhiteSpace(req.AppId))
                return Results.BadRequest(new { error = "AppId is required" });
            if (string.IsNullOrWhiteSpace(req.ComposeTemplate))
                return Results.BadRequest(new { error = "ComposeTemplate is required" });

            var result = await deployment.DeployAppAsync(req);
            // The deploy result is returned on both paths, so a failure still carries the full
            // result body, under 400.
            return result.Success ? Results.Ok(result) : Results.BadRequest(result);
        }).RequireAuthorization();

        endpoints.MapPost("/api/apps/store/undeploy", async (
            [FromQuery] string appId,
            ISsoAppDeployer ssoDeployer) =>
        {
            if (string.IsNullOrWhiteSpace(appId))
                return Results.BadRequest(new { error = "appId is required" });

            // Undeploy goes through ISsoAppDeployer, while deploy and update use IAppDeployer.
            var result = await ssoDeployer.UndeployWithSsoAsync(appId);
            return result.Success ? Results.Ok(result) : Results.BadRequest(result);
        }).RequireAuthorization();

        endpoints.MapPost("/api/apps/store/update", async (
            [FromQuery] string appId,
            IAppDeployer deployment) =>
        {
            if (string.IsNullOrWhiteSpace(appId))
                return Results.BadRequest(new { error = "appId is required" });

            // Updates the named app and maps Success to 200 or 400, with the same body either way.
            var result = await deployment.UpdateAppAsync(appId);
            return result.Success ? Results.Ok(result) : Results.BadRequest(result);
        }).RequireAuthorization();

        endpoints.MapGet("/api/apps/store/deployed", async (IAppDeployer deployment) =>
        {
            // Lists the apps the deployer reports as deployed.
            var apps = await deployment.GetDeployedAppsAsync();
            return Results.Ok(apps);
        }).RequireAuthorization();


        // ============================================
        // PostgreSQL Management endpoints (P5-2)
        // ============================================

        // Instance Management

        endpoints.MapGet("/api/postgres/instances", async (IPostgresService pg) =>
        {
            // The PostgreSQL routes below are thin pass-throughs. The instance id comes from the
            // route and identifies an instance previously added through the POST route.
            var instances = await pg.GetInstancesAsync();
            return Results.Ok(instances);
        }).RequireAuthorization();

        endpoints.MapPost("/api/postgres/instances", async (
            [FromBody] PostgresInstanceCreateRequest req,
            IPostgresService pg) =>
        {
            // The admin credentials from the request body go straight to AddInstanceAsync, and the
            // created instance is returned.
            var instance = await pg.AddInstanceAsync(req.Name, req.Host, req.Port, req.AdminUser, req.AdminPassword);
            return Results.Ok(instance);
        }).RequireAuthorization();

        endpoints.MapDelete("/api/postgres/instances/{id}", async (string id, IPostgresService pg) =>
        {
            // Success is reported once RemoveInstanceAsync returns. An exception propagates
            // instead of becoming a response body.
            await pg.RemoveInstanceAsync(id);
            return Results.Ok(new { message = "Instance removed" });
        }).RequireAuthorization();

        endpoints.MapPost("/api/postgres/instances/{id}/test", async (string id, IPostgresService pg) =>
        {
            // Answers { connected } with the boolean from TestConnectionAsync.
            var connected = await pg.TestConnectionAsync(id);
            return Results.Ok(new { connected });
        }).RequireAuthorization();

        // Database Management

        endpoints.MapGet("/api/postgres/instances/{id}/databases", async (string id, IPostgresService pg) =>
        {
            var databases = await pg.GetDatabasesAsync(id);
            return Results.Ok(databases);
        }).RequireAuthorization();

        endpoints.MapPost("/api/postgres/instances/{id}/databases", async (
            string id,
            [FromBody] PostgresDatabaseCreateRequest req,
            IPostgresService pg) =>
        {
            // Creates the named database with the given owner on the selected instance.
            await pg.CreateDatabaseAsync(id, req.DatabaseName, req.Owner);
            return Results.Ok(new { message = "Database created" });
        }).RequireAuthorization();

        endpoints.MapDelete("/api/postgres/instances/{id}/databases/{name}", async (
            string id, string name, IPostgresService pg) =>
        {
            // Both the instance id and the database name come from the route.
            await pg.DropDatabaseAsync(id, name);
            return Results.Ok(new { message = "Database dropped" });
        }).RequireAuthorization();

        endpoints.MapGet("/api/postgres/instances/{id}/databases/{name}/size", async (
            string id, string name, IPostgresService pg) =>
        {
            // Returns the size object produced by GetDatabaseSizeAsync.
            var size = await pg.GetDatabaseSizeAsync(id, name);
            return Results.Ok(size);
        }).RequireAuthorization();

        // User Management

        endpoints.MapGet("/api/postgres/instances/{id}/users", async (string id, IPostgresService pg) =>
        {
            var users = await pg.GetUsersAsync(id);
            return Results.Ok(users);
        }).RequireAuthorization();

        endpoints.MapPost("/api/postgres/instances/{id}/users", async (
            string id,
            [FromBody] PostgresUserCreateRequest req,
            IPostgresService pg) =>
        {
            // Username, password and roles come from the body and are passed through unchanged.
            await pg.CreateUserAsync(id, req.Username, req.Password, req.Roles);
            return Results.Ok(new { message = "User created" });
        }).RequireAuthorization();

        endpoints.MapDelete("/api/postgres/instances/{id}/users/{username}", async (
            string id, string username, IPostgresService pg) =>
        {
            // Drops a user named in the route.
            await pg.DropUserAsync(id, username);
            return Results.Ok(new { message = "User dropped" });
        }).RequireAuthorization();

        endpoints.MapPut("/api/postgres/instances/{id}/users/{username}/password", async (
            string id, string username,
            [FromBody] PostgresPasswordChangeRequest req,
            IPostgresService pg) =>
        {
            // Only the new password travels in the body; the user is named in the route.
            await pg.UpdateUserPasswordAsync(id, username, req.NewPassword);
            return Results.Ok(new { message = "Password updated" });
        }).RequireAuthorization();

        // Aliases for test-expected paths (grant/revoke under /users/{username}/grant|revoke)
        endpoints.MapPost("/api/postgres/instances/{id}/users/{username}/grant", async (
            string id, string username,
            [FromBody] PostgresGrantRequest req,
            IPostgresService pg) =>
        {
            // Grant and revoke share PostgresGrantRequest and differ only in the service method
            // called.
            await pg.GrantDatabaseAccessAsync(id, username, req.DatabaseName, req.Privilege);
            return Results.Ok(new { message = "Access granted" });
        }).RequireAuthorization();

        endpoints.MapPost("/api/postgres/instances/{id}/users/{username}/revoke", async (
            string id, string username,
            [FromBody] PostgresGrantRequest req,
            IPostgresService pg) =>
        {
            // Revokes using the same database and privilege fields the grant route reads.
            await pg.RevokeDatabaseAccessAsync(id, username, req.DatabaseName, req.Privilege);
            return Results.Ok(new { message = "Access revoked" });
        }).RequireAuthorization();

        // Table Management

        endpoints.MapGet("/api/postgres/instances/{id}/databases/{name}/tables", async (
            string id, string name, IPostgresService pg) =>
        {
            // Lists tables of one database on one instance.
            var tables = await pg.GetTablesAsync(id, name);
            return Results.Ok(tables);
        }).RequireAuthorization();

        endpoints.MapGet("/api/postgres/instances/{id}/databases/{name}/tables/{table}/schema", async (
            string id, string name, string table, IPostgresService pg) =>
        {
            // The table name is a third route segment next to the instance and database.
            var schema = await pg.GetTableSchemaAsync(id, name, table);
            return Results.Ok(schema);
        }).RequireAuthorization();

        // Query & Backup

        endpoints.MapPost("/api/postgres/instances/{id}/databases/{name}/query", async (
            string id, string name,
            [FromBody] PostgresQueryRequest req,
            IPostgresService pg) =>
        {
            // The SQL text is passed through as given. MaxRows defaults to 100 when the body omits
            // it.
            var result = await pg.QueryAsync(id, name, req.Sql, req.MaxRows ?? 100);
            return Results.Ok(result);
        }).RequireAuthorization();

        endpoints.MapPost("/api/postgres/instances/{id}/databases/{name}/backup", async (
            string id, string name, IPostgresService pg) =>
        {
            // The backup's file path is returned so it can later be passed to the restore route.
            var path = await pg.BackupDatabaseAsync(id, name);
            return Results.Ok(new { filePath = path, message = "Backup completed" });
        }).RequireAuthorization();

        endpoints.MapGet("/api/postgres/instances/{id}/databases/{name}/backups", async (
            string id, string name, IPostgresService pg) =>
        {
            // Lists existing backups of one database.
            var backups = await pg.GetBackupsAsync(id, name);
            return Results.Ok(backups);
        }).RequireAuthorization();

        endpoints.MapPost("/api/postgres/instances/{id}/databases/{name}/restore", async (
            string id, string name,
            [FromBody] PostgresRestoreRequest req,
            IPostgresService pg) =>
        {
            // BackupFilePath from the body is handed to RestoreDatabaseAsync as given.
            await pg.RestoreDatabaseAsync(id, name, req.BackupFilePath);
            return Results.Ok(new { message = "Restore completed" });
        }).RequireAuthorization();

        // ============================================
        // App Database Automation endpoints (P5-3)
        // ============================================

        endpoints.MapGet("/api/postgres/instances/{id}/app-databases", async (string id, IPostgresService pg) =>
        {
            // Lists the app databases on an instance.
            var dbs = await pg.ListAppDatabasesAsync(id);
            return Results.Ok(dbs);
        }).RequireAuthorization();

        endpoints.MapPost("/api/postgres/instances/{id}/app-databases", async (
            string id,
            [FromBody] AppDatabaseCreateRequest req,
            IPostgresService pg) =>
        {
            // Creates an app database from AppName and AppSlug and returns the info object from
            // CreateAppDatabaseAsync.
            var info = await pg.CreateAppDatabaseAsync(id, req.AppName, req.AppSlug);
            return Results.Ok(info);
        }).RequireAuthorization();

        endpoints.MapDelete("/api/postgres/instances/{id}/app-databases/{dbName}/{roleName}", async (
            string id, string dbName, string roleName, IPostgresService pg) =>
        {
            // Dropping needs both the database name and the role name, each taken from its own
            // route segment.
            await pg.DropAppDatabaseAsync(id, dbName, roleName);
            return Results.Ok(new { message = "App database dropped" });
        }).RequireAuthorization();

        // Redis Instance Management

        endpoints.MapGet("/api/redis/instances", async (IRedisService redis) =>
        {
            // The Redis routes mirror the PostgreSQL instance routes: an instance is added once
            // and then addressed by the id in the route.
            var instances = await redis.GetInstancesAsync();
            return Results.Ok(instances);
        }).RequireAuthorization();

        endpoints.MapPost("/api/redis/instances", async (
            [FromBody] RedisInstanceCreateRequest req,
            IRedisService redis) =>
        {
            // Port, password and database index from the body are passed through when the instance
            // is registered.
            var instance = await redis.AddInstanceAsync(req.Name, req.Host, req.Port, req.Password, req.Database);
            return Results.Ok(instance);
        }).RequireAuthorization();

        endpoints.MapDelete("/api/redis/instances/{id}", async (string id, IRedisService redis) =>
        {
            await redis.RemoveInstanceAsync(id);
            return Results.Ok(new { message = "Redis instance removed" });
        }).RequireAuthorization();

        endpoints.MapPost("/api/redis/instances/{id}/test", async (string id, IRedisService redis) =>
        {
            // Reports { connected } from TestConnectionAsync.
            var ok = await redis.TestConnectionAsync(id);
            return Results.Ok(new { connected = ok });
        }).RequireAuthorization();

        // Redis Server Info

        endpoints.MapGet("/api/redis/instances/{id}/info", async (string id, IRedisService redis) =>
        {
            // Returns server info for the instance unchanged.
            var info = await redis.GetServerInfoAsync(id);
            return Results.Ok(info);
        }).RequireAuthorization();

        endpoints.MapGet("/api/redis/instances/{id}/databases", async (string id, IRedisService redis) =>
        {
            // Returns per-database statistics as produced by the service.
            var stats = await redis.GetDatabaseStatsAsync(id);
            return Results.Ok(stats);
        }).RequireAuthorization();

        // Redis Key Browser

        endpoints.MapGet("/api/redis/instances/{id}/keys", async (
            string id, int database,
            [FromQuery] string? pattern, [FromQuery] int? cursor, [FromQuery] int? pageSize,
            IRedisService redis) =>
        {
            // database is not a route segment, so it binds from the query string and is required
            // because it is a non-nullable int. The defaults are pattern "*", cursor 0 and page
            // size 50.
            var result = await redis.ScanKeysAsync(id, database, pattern ?? "*", cursor ?? 0, pageSize ?? 50);
            return Results.Ok(result);
        }).RequireAuthorization();

        // Aliases for test-expected paths (key details/delete/ttl/value under /keys/{key}/...)
        endpoints.MapGet("/api/redis/instances/{id}/keys/{key}/details", async (
            string id, int database, string key,
            IRedisService redis) =>
        {
            // The key is a single route segment; database again comes from the query string.
            var detail = await redis.GetKeyDetailsAsync(id, database, key);
            return Results.Ok(detail);
        }).RequireAuthorization();

        endpoints.MapDelete("/api/redis/instances/{id}/keys/{key}", async (
            string id, int database, string key,
            IRedisService redis) =>
        {
            // Reports { deleted } with the boolean from DeleteKeyAsync.
            var deleted = await redis.DeleteKeyAsync(id, database, key);
            return Results.Ok(new { deleted });
        }).RequireAuthorization();

        endpoints.MapPut("/api/redis/instances/{id}/keys/{key}/ttl", async (
            string id, int database, string key,
            [FromBody] RedisTtlRequest req,
            IRedisService redis) =>
        {
            // A Seconds value becomes a TimeSpan, so 90 becomes 00:01:30. A missing value is
            // passed on as a null TTL.
            TimeSpan? ttl = req.Seconds.HasValue ? TimeSpan.FromSeconds(req.Seconds.Value) : null;
            var ok = await redis.SetTtlAsync(id, database, key, ttl);
            return Results.Ok(new { success = ok });
        }).RequireAuthorization();

        endpoints.MapPut("/api/redis/instances/{id}/keys/{key}/value", async (
            string id, int database, string key,
            [FromBody] RedisValueRequest req,
            IRedisService redis) =>
        {
            // Uses the same conversion for TtlSeconds, so a value can be written with or without
            // an expiry in one call.
            TimeSpan? ttl = req.TtlSeconds.HasValue ? TimeSpan.FromSeconds(req.TtlSeconds.Value) : null;
            var ok = await redis.SetValueAsync(id, database, key, req.Value, ttl);
            return Results.Ok(new { success = ok });
        }).RequireAuthorization();

        endpoints.MapPost("/api/redis/instances/{id}/execute", async (
            string id, int database,
            [FromBody] RedisExecuteRequest req,
            IRedisService redis) =>
        {
            // The argument list from the body goes straight to ExecuteCommandAsync, and its result
            // is returned unchanged.
            var result = await redis.ExecuteCommandAsync(id, database, req.Args);
            return Results.Ok(result);
        }).RequireAuthorization();

        // Returns the same builder so the call can be chained with further mappings.
        return endpoints;
    }

    /// <summary>
    /// Makes a value safe inside a POSIX single-quoted string. Each quote becomes '\'' (close the
    /// quote, emit an escaped quote, reopen), so "it's" becomes it'\''s and the surrounding literal
    /// stays intact.
    /// </summary>
    private static string EscapeShellSingleQuoted(string value)
    {
        return value.Replace("'", "'\\''");
    }

    /// <summary>
    /// PowerShell escapes a quote inside a single-quoted string by doubling it, and it also treats
    /// the four typographic single quotes as quote characters. Each of them is doubled too, so
    /// "a'b" becomes a''b and the literal cannot be closed early.
    /// </summary>
    private static string EscapePowerShellSingleQuoted(string value)
    {
        return value
            .Replace("'", "''")
            .Replace("\u2018", "\u2018\u2018")
            .Replace("\u2019", "\u2019\u2019")
            .Replace("\u201A", "\u201A\u201A")
            .Replace("\u201B", "\u201B\u201B");
    }
}
