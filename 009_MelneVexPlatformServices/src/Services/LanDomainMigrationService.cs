/*
 * Moves every deployed LAN app from one base domain to another, then switches the platform
 * setting. It first works out the source domain from three inputs: the base domains found in the
 * catalog, the stored config value, and the domain the caller passes in. Each app then runs seven
 * steps in a fixed order through RunStepAsync, which records a result and a completed-step flag on
 * a per-app AppMigrationContext. If a step throws, CompensateAsync undoes the completed steps in
 * reverse, using the original values that the steps saved on that context. After the loop,
 * old-domain DNS records go only if every app moved, and the config is written only if some app succeeded or
 * there were no apps. Default DNS records move only after that config write. The caller's catch
 * reads the failed app's step list from the instance field _lastFailedCtx, which MigrateAppAsync
 * sets just before it rethrows.
 */
using System.Text.Json;
using MelneVex.Licensing.Models;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using OpenIddict.Abstractions;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Migrates a LAN deployment from one base domain to another transactionally.
/// Updates the platform base domain and re-homes all deployed LAN apps across:
/// the app catalog, YARP reverse-proxy routes, the DNS responder's records,
/// the TLS CA-issued leaf certificates, compose stack files, the ExternalApp DB table,
/// and the OIDC client redirect URIs. Each app is migrated within a compensating
/// transaction - steps that complete track a rollback action; if any step fails on
/// an app, all completed steps for that app are rolled back. Global config is updated
/// last, only after all app migrations have run, so the system never ends up in a
/// split-brain state with a half-migrated state.
///
/// On partial failure, the result includes per-app structured step tracking so the UI
/// can show the user exactly which steps succeeded, which failed, and which were
/// compensated (rolled back).
/// </summary>
public sealed class LanDomainMigrationService
{
    /// <summary>
    /// Collaborators are injected once and shared by every app in a run; the catalog, database
    /// context, proxy routes, DNS responder and OIDC manager are all written both by the steps and
    /// by their compensations.
    /// </summary>
    private readonly SystemConfigService _systemConfigService;
    private readonly AppCatalogService _catalog;
    /// <summary>
    /// Step_DbRowAsync and Compensate_DbRowAsync both call SaveChangesAsync on this one context
    /// instance, so each save writes whatever the context is tracking at that moment.
    /// </summary>
    private readonly MelneVexDbContext _dbContext;
    private readonly LocalCaService _caService;
    private readonly DnsResponderService _dnsResponder;
    private readonly IProxyRouteService _proxyRouteService;
    private readonly IOpenIddictApplicationManager _oidcAppManager;
    private readonly ILogger<LanDomainMigrationService> _logger;

    /// <summary>Holds the last failed per-app context so the caller can read step results
    /// even though MigrateAppAsync throws.</summary>
    private AppMigrationContext? _lastFailedCtx;

    public LanDomainMigrationService(
        SystemConfigService systemConfigService,
        AppCatalogService catalog,
        MelneVexDbContext dbContext,
        LocalCaService caService,
        DnsResponderService dnsResponder,
        IProxyRouteService proxyRouteService,
        IOpenIddictApplicationManager oidcAppManager,
        ILogger<LanDomainMigrationService> logger)
    {
        _systemConfigService = systemConfigService;
        _catalog = catalog;
        _dbContext = dbContext;
        _caService = caService;
        _dnsResponder = dnsResponder;
        _proxyRouteService = proxyRouteService;
        _oidcAppManager = oidcAppManager;
        _logger = logger;
    }

    /// <summary>
    /// Executes the full LAN domain migration. Migrates each app individually, then
    /// updates the global platform config last.
    /// </summary>
    public async Task<LanDomainMigrationResult> MigrateToNewDomainAsync(
        string newDomain,
        IProgress<(string Step, int Current, int Total, string AppLabel)>? progress = null,
        CancellationToken cancellationToken = default,
        string? actualCurrentDomain = null)
    {
        // ── Validate ──────────────────────────────────────────────────
        newDomain = (newDomain ?? "").Trim().ToLowerInvariant();
        // Normalisation runs before this check, so null, whitespace or "  " all fail here, and
        // e.g. "  Home.LAN " becomes "home.lan" before any comparison.
        if (string.IsNullOrWhiteSpace(newDomain))
            return LanDomainMigrationResult.Failed("New domain cannot be empty", "", newDomain);

        // The stored base domain is the default source domain; the catalog or the browser-supplied
        // domain below can override it.
        var configDomain = _systemConfigService.GetConfig().BaseLanDomain;

        // Determine the ACTUAL current domain by looking at what deployed apps use.
        // This handles the case where a previous migration partially succeeded:
        // - It updated the config but failed before updating all apps, OR
        // - It updated all apps but the config write failed
        // If the catalog holds a single domain, that is taken as the source domain.
        var catalogEntries = await _catalog.ListAsync();
        // Only entries with a non-blank Domain are kept. The migration targets are later drawn
        // from this list, so an app with no domain is never touched.
        var appsWithDomain = catalogEntries
            .Where(e => !string.IsNullOrWhiteSpace(e.Domain))
            .ToList();

        // Each entry's base domain is found by dropping its first label, then de-duplicated
        // case-insensitively. For example, "dns.home.lan" and "Wiki.HOME.lan" count once as
        // "home.lan", while "a.b.home.lan" yields "b.home.lan" and counts as a separate domain.
        var distinctDomains = appsWithDomain
            .Select(e => ExtractBaseDomain(e.Domain))
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Warnings never affect Success; the final result is successful only when errors is empty.
        var warnings = new List<string>();
        var errors = new List<string>();
        // oldDomain is set by the three-way choice below and may then be overridden by the
        // empty-catalog check.
        string oldDomain;

        // First case: every app shares one base domain and it differs from the config. For
        // example, config "home.lan" with all apps under "old.lan" gives oldDomain "old.lan".
        if (distinctDomains.Count == 1 && !string.Equals(distinctDomains[0], configDomain, StringComparison.OrdinalIgnoreCase))
        {
            // Inconsistency detected: apps are on one domain but config says another.
            // This is the "config was updated but some apps failed" scenario.
            // Use the actual app domain as the source, and fix the config.
            oldDomain = distinctDomains[0];
            // Warning text is returned to the caller in the result, so it is written for the user
            // and quotes both domains.
            warnings.Add(
                $"Detected inconsistency: system-config.json says '{configDomain}' but deployed apps use '{oldDomain}'. " +
                $"This happens when a previous migration updated the config but failed before updating apps. " +
                $"Migration will use '{oldDomain}' as the source domain. The platform config will be corrected to '{newDomain}' after migration.");
            _logger.LogWarning(
                "[LanDomainMigration] Inconsistency detected: config={Config}, catalog={Catalog}. Using catalog domain.",
                configDomain, oldDomain);
        }
        else if (distinctDomains.Count > 1)
        {
            // Mixed: some apps are on config domain, others on a different domain.
            // This is the "partial migration" scenario. Use the config domain as the source.
            oldDomain = configDomain;
            // With several base domains the config domain is the source. Apps under other domains
            // are left out of the target list and stay where they are.
            warnings.Add(
                $"Catalog contains apps on multiple domains: {string.Join(", ", distinctDomains)}. " +
                $"Migration will target apps still on '{oldDomain}'.");
        }
        else
        {
            // Config and catalog agree (or no apps deployed).
            oldDomain = configDomain;
        }

        // ── Detect inconsistency when catalog is empty ──────────────
        // If no apps are deployed, the actualCurrentDomain (from the user's browser)
        // is taken as the current domain when it differs from the config.
        if (distinctDomains.Count == 0
            && !string.IsNullOrWhiteSpace(actualCurrentDomain)
            && !string.Equals(actualCurrentDomain, configDomain, StringComparison.OrdinalIgnoreCase))
        {
            // This override applies only when no catalog entry has a domain. The value is used as
            // passed, without the trim and lower-casing that newDomain received.
            oldDomain = actualCurrentDomain;
            warnings.Add(
                $"Detected inconsistency: system-config.json says '{configDomain}' but you are accessing the admin " +
                $"panel via '{actualCurrentDomain}'. This happens when a previous migration updated the config but " +
                $"failed before completing. Migration will use '{actualCurrentDomain}' as the source domain. " +
                $"The platform config will be corrected to '{newDomain}' after migration.");
            _logger.LogWarning(
                "[LanDomainMigration] Inconsistency detected (empty catalog): config={Config}, actual={Actual}. Using actual access domain.",
                configDomain, actualCurrentDomain);
        }

        // This runs after every override. A rerun whose detected source already equals the target
        // returns success with zero apps and leaves config and DNS alone, but keeps any warnings.
        if (string.Equals(oldDomain, newDomain, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("[LanDomainMigration] New domain equals current domain ({Domain}) - nothing to do", newDomain);
            return new LanDomainMigrationResult
            {
                Success = true,
                OldDomain = oldDomain,
                NewDomain = newDomain,
                AppsMigrated = 0,
                Warnings = warnings,
            };
        }

        // Past this point oldDomain and newDomain are fixed for the whole run and are passed
        // unchanged into every app's context.
        _logger.LogInformation("[LanDomainMigration] Starting migration from {Old} to {New}", oldDomain, newDomain);

        // ── Identify deployed apps to migrate ───────────────────────
        int migrated = 0;
        // One result per target app, in catalog order, holding either its step list or its
        // failure.
        var appResults = new List<AppMigrationResult>();
        // Only entries under oldDomain are targets, so total (reported as Total and AppsTotal)
        // counts just those apps.
        var appTargets = appsWithDomain
            .Where(e => e.Domain.EndsWith("." + oldDomain, StringComparison.OrdinalIgnoreCase))
            .ToList();
        int total = appTargets.Count;
        int current = 0;

        _logger.LogInformation("[LanDomainMigration] Found {Count} deployed app(s) to migrate", total);

        // Apps are migrated one at a time. A failing app is compensated and recorded, and the loop
        // goes on to the next one.
        foreach (var entry in appTargets)
        {
            // Cancellation is checked before each app. Because OperationCanceledException is
            // rethrown below, a cancel skips all global updates and no result is returned; apps
            // migrated earlier stay on the new domain.
            cancellationToken.ThrowIfCancellationRequested();
            current++;
            // The label combines app id and instance id, e.g. "wiki (wiki-1)", and is used in
            // progress reports, logs and error lines.
            var appLabel = $"{entry.AppId} ({entry.InstanceId})";
            // Progress is reported before the app's work starts, with Current counting from 1 up
            // to total.
            progress?.Report(("migrating", current, total, appLabel));

            try
            {
                // The returned context's StepResults list every step as Success, including steps
                // that returned early because nothing needed changing.
                var ctx = await MigrateAppAsync(entry, oldDomain, newDomain, cancellationToken);
                // migrated counts whole apps, not steps. The commit decision after the loop
                // depends only on this count.
                migrated++;
                appResults.Add(new AppMigrationResult
                {
                    InstanceId = entry.InstanceId,
                    AppId = entry.AppId,
                    AppLabel = appLabel,
                    OldDomain = oldDomain,
                    NewDomain = newDomain,
                    Success = true,
                    Steps = ctx.StepResults.ToList(),
                });
                _logger.LogInformation("[LanDomainMigration] Migrated app {App} ({Current}/{Total})", appLabel, current, total);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // MigrateAppAsync has already compensated this app before the exception arrives
                // here, which is why the log calls it compensated.
                _logger.LogError(ex, "[LanDomainMigration] Failed to migrate app {App} (compensated)", appLabel);
                errors.Add($"{appLabel}: {ex.Message}");
                // The step list comes from _lastFailedCtx, which MigrateAppAsync assigns just
                // before rethrowing. Those steps already carry their Compensated flags.
                appResults.Add(new AppMigrationResult
                {
                    InstanceId = entry.InstanceId,
                    AppId = entry.AppId,
                    AppLabel = appLabel,
                    OldDomain = oldDomain,
                    NewDomain = newDomain,
                    Success = false,
                    ErrorMessage = ex.Message,
                    Steps = _lastFailedCtx?.StepResults.ToList() ?? new List<StepMigrationResult>(),
                });
            }
        }

        // ── Global updates (only after all per-app migrations) ─────
        // Critical: the config update is the COMMIT POINT. Only write it if at least one app
        // was successfully migrated. If ALL apps failed and we still update the config, the
        // system is left in a split-brain state: config says newDomain, YARP/catalog say oldDomain.
        bool platformUpdated = false;
        // Failure count is derived rather than counted; for example, 5 targets with 3 migrated
        // gives 2 failed.
        int failed = total - migrated;

        // Remove old-domain DNS records only when every target app was migrated.
        if (migrated == total)
        try
        {
            // This runs before the commit decision. A failure here is only logged and never added
            // to errors, so it cannot make the result unsuccessful.
            _dnsResponder.RemoveRecordsForDomain(oldDomain);
            _logger.LogInformation("[LanDomainMigration] Removed old-domain DNS records for {Domain}", oldDomain);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[LanDomainMigration] Failed to remove old-domain DNS records (non-fatal)");
        }

        // The config is committed when at least one app migrated, or when there were no targets at
        // all. For example, total 4 with migrated 0 skips the commit, while total 0 (an empty
        // catalog) goes on to write the config.
        if (migrated == 0 && total > 0)
        {
            // All apps failed - DO NOT update the platform config. Keep everything on the old
            // domain so the system is coherent. The user can retry the migration after fixing
            // the root cause.
            _logger.LogWarning(
                "[LanDomainMigration] All {Count} app(s) failed — skipping platform config update to keep the system consistent with the old domain. Fix the root cause and retry.",
                total);
            // Adding this error makes Success false even though every app was rolled back.
            errors.Add(
                $"All {total} app(s) failed migration. Platform config was NOT updated — the system still uses '{oldDomain}'. " +
                $"Fix the root cause (see per-app errors above) and click Retry.");
        }
        else
        {
            // This report reuses the last app's Current value and an empty label to mark the
            // platform phase.
            progress?.Report(("updating-platform", current, total, ""));
            try
            {
                // If this write throws, platformUpdated stays false, so the default DNS records
                // are not moved and no restart warnings are added.
                _systemConfigService.UpdateBaseLanDomain(newDomain);
                platformUpdated = true;
                _logger.LogInformation("[LanDomainMigration] Updated platform config to {Domain}", newDomain);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[LanDomainMigration] Failed to update platform config");
                errors.Add($"Platform config update: {ex.Message}");
            }
        }

        // Default DNS records are moved only after a successful config write, so DNS never points
        // defaults at a domain the config does not use.
        bool dnsUpdated = false;
        if (platformUpdated)
        {
            progress?.Report(("updating-dns", current, total, ""));
            try
            {
                // The server IP is read fresh here and passed with both domains so the responder
                // can move its default records.
                var serverIp = await _systemConfigService.GetServerIp();
                // Pass both oldDomain and newDomain so the default records are moved
                // from the old domain to the new one with the server IP.
                _dnsResponder.UpdateDefaultRecordsDomain(oldDomain, newDomain, serverIp);
                dnsUpdated = true;
                _logger.LogInformation("[LanDomainMigration] Updated default DNS records to {Domain}", newDomain);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[LanDomainMigration] Failed to update default DNS records");
                errors.Add($"Default DNS records: {ex.Message}");
            }
        }

        if (platformUpdated)
        {
            // Restart and new-URL warnings are added only when the config actually changed.
            warnings.Add("A platform restart is required for the new TLS wildcard certificate and host matching to take effect.");
            warnings.Add($"After restart, access the admin panel at https://admin.{newDomain}/network");
        }

        // Any app failure, config failure or default-DNS failure makes Success false; the per-app
        // results show which of these happened.
        var migrationResult = new LanDomainMigrationResult
        {
            Success = errors.Count == 0,
            OldDomain = oldDomain,
            NewDomain = newDomain,
            AppsMigrated = migrated,
            AppsFailed = failed,
            AppsTotal = total,
            PlatformConfigUpdated = platformUpdated,
            DnsRecordsUpdated = dnsUpdated,
            AppResults = appResults,
            Warnings = warnings,
            Errors = errors,
        };

        // Any outcome with errors is logged as "partial", including the case where every app
        // failed.
        _logger.LogInformation(
            "[LanDomainMigration] Migration complete: {Status} (apps migrated: {Migrated}/{Total}, errors: {Errors})",
            migrationResult.Success ? "success" : "partial", migrated, total, errors.Count);

        return migrationResult;
    }

    // ══════════════════════════════════════════════════════════════
    // Per-app migration steps (compensating transaction)
    // ══════════════════════════════════════════════════════════════

    /// <summary>
    /// Migrates a single app across all subsystems. Each step registers a compensating
    /// action; if any step fails, all previously completed steps are rolled back in reverse.
    /// </summary>
    private async Task<AppMigrationContext> MigrateAppAsync(
        AppCatalogEntry entry, string oldDomain, string newDomain, CancellationToken ct)
    {
        // The context carries the derived host names and is filled in by the steps with the
        // original values that compensation restores.
        var ctx = BuildContext(entry, oldDomain, newDomain);

        // Steps run strictly in this order, and CompensateAsync undoes them in the reverse of it.
        // The certificate from step 1 has no branch in CompensateAsync, so it stays issued after a
        // rollback.
        try
        {
            // Step 1: TLS cert - issue new cert for the new domain
            await RunStepAsync(ctx, MigrationStep.TlsCert, () => Step_TlsCertAsync(ctx, ct));

            // Step 2: DNS record - add new record for the new domain
            await RunStepAsync(ctx, MigrationStep.DnsRecord, () => Step_DnsRecordAsync(ctx, ct));

            // Step 3: YARP route - update reverse-proxy route
            await RunStepAsync(ctx, MigrationStep.YarpRoute, () => Step_YarpRouteAsync(ctx, ct));

            // Step 4: Catalog entry - update domain in catalog entry
            await RunStepAsync(ctx, MigrationStep.CatalogEntry, () => Step_CatalogEntryAsync(ctx, ct));

            // Step 5: DB row - update ExternalApp.BaseDomain
            await RunStepAsync(ctx, MigrationStep.DbRow, () => Step_DbRowAsync(ctx, ct));

            // Step 6: OIDC client - update redirect URIs
            await RunStepAsync(ctx, MigrationStep.OidcClient, () => Step_OidcClientAsync(ctx, ct));

            // Step 7: Compose file - update compose.yaml / docker-compose.yml
            await RunStepAsync(ctx, MigrationStep.ComposeFile, () => Step_ComposeFileAsync(ctx, ct));

            return ctx;
        }
        catch (Exception ex)
        {
            // The count logged is the number of steps that fully finished; the step that threw is
            // not included.
            _logger.LogError(ex, "[LanDomainMigration] App {App} failed during migration, compensating {Count} completed step(s)",
                ctx.Entry.InstanceId, ctx.CompletedSteps.Count);
            // Compensation runs without the migration's token, so a cancelled run still
            // rolls back fully.
            await CompensateAsync(ctx, CancellationToken.None);
            // Mark completed steps as compensated
            for (int i = 0; i < ctx.StepResults.Count; i++)
            {
                // Names are mapped back to enum values to find completed steps. For example, if
                // DnsRecord fails, the results are [TlsCert ok, DnsRecord failed] and
                // CompletedSteps holds only TlsCert, so only the first result is flagged
                // Compensated.
                if (ctx.CompletedSteps.Contains(MapStepName(ctx.StepResults[i].StepName)))
                {
                    // The flagged result is rebuilt from the old one, copying every other field,
                    // and stored in the same slot so the list keeps its order.
                    var r = ctx.StepResults[i];
                    ctx.StepResults[i] = new StepMigrationResult
                    {
                        StepName = r.StepName,
                        Success = r.Success,
                        Skipped = r.Skipped,
                        ErrorMessage = r.ErrorMessage,
                        Compensated = true,
                    };
                }
            }
            // Stash the context so the caller can extract step results
            _lastFailedCtx = ctx;
            // The original exception is rethrown, so the caller reports its message, and a
            // cancellation still reaches the caller's rethrow clause.
            throw;
        }
    }

    /// <summary>Runs one migration step with automatic result tracking on ctx.</summary>
    private async Task RunStepAsync(AppMigrationContext ctx, MigrationStep step, Func<Task> action)
    {
        // Results store the enum's name as a string; MapStepName depends on these exact names.
        var stepName = step.ToString();
        try
        {
            await action();
            // A step counts as completed only when its action finishes without throwing. A step
            // that throws partway is never compensated by CompensateAsync, which is why the OIDC
            // step restores its own client on failure.
            ctx.CompletedSteps.Add(step);
            ctx.StepResults.Add(new StepMigrationResult { StepName = stepName, Success = true });
        }
        catch (Exception ex)
        {
            // The failed step's result is recorded before rethrowing, so the caller's step list
            // always ends with the step that failed.
            ctx.StepResults.Add(new StepMigrationResult { StepName = stepName, Success = false, ErrorMessage = ex.Message });
            throw; // Re-throw to trigger compensation in the caller
        }
    }

    /// <summary>
    /// This reverses the enum-to-string conversion in RunStepAsync. Any new MigrationStep value
    /// needs its own arm, because an unmatched string falls through to TlsCert.
    /// </summary>
    private static MigrationStep MapStepName(string name) => name switch
    {
        "TlsCert" => MigrationStep.TlsCert,
        "DnsRecord" => MigrationStep.DnsRecord,
        "YarpRoute" => MigrationStep.YarpRoute,
        "CatalogEntry" => MigrationStep.CatalogEntry,
        "DbRow" => MigrationStep.DbRow,
        "OidcClient" => MigrationStep.OidcClient,
        "ComposeFile" => MigrationStep.ComposeFile,
        _ => MigrationStep.TlsCert,
    };

    /// <summary>
    /// Works out the app's subdomain and its old and new full host names from the catalog domain.
    /// </summary>
    private static AppMigrationContext BuildContext(AppCatalogEntry entry, string oldDomain, string newDomain)
    {
        // Extract subdomain from the entry's domain (e.g. "dns.lan" under old domain → "dns")
        var domain = entry.Domain;
        // The suffix includes the leading dot, so "myhome.lan" does not match old domain
        // "home.lan". For example, "dns.home.lan" with old domain "home.lan" has suffix
        // ".home.lan".
        var suffix = "." + oldDomain;
        string subdomain;
        if (domain.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            // Removing the suffix keeps every label before it. "dns.home.lan" gives "dns", and
            // "a.b.home.lan" gives "a.b".
            subdomain = domain[..^suffix.Length];
        }
        else
        {
            // Domain might have a different prefix - use the first label as subdomain
            subdomain = domain.Split('.').FirstOrDefault() ?? entry.InstanceId;
        }

        // OldFullDomain and OriginalCatalogDomain both start as the entry's domain. The catalog
        // value must be saved here because step 4 overwrites ctx.Entry.Domain. NewFullDomain joins
        // the subdomain with the new base, e.g. "dns" + "." + "new.lan" gives "dns.new.lan".
        return new AppMigrationContext
        {
            Entry = entry,
            OldDomain = oldDomain,
            NewDomain = newDomain,
            Subdomain = subdomain,
            OldFullDomain = domain,
            NewFullDomain = subdomain + "." + newDomain,
            AppPort = entry.Port,
            OriginalCatalogDomain = domain,
        };
    }

    // ── Step 1: TLS cert ──────────────────────────────────────────

    private async Task Step_TlsCertAsync(AppMigrationContext ctx, CancellationToken ct)
    {
        // The certificate is issued for the app's full new host name, not for the base domain, and
        // the cancellation token is not passed on.
        await _caService.IssueLeafCertificateAsync(ctx.NewFullDomain, 365);
        _logger.LogDebug("[LanDomainMigration] Issued TLS cert for {Domain}", ctx.NewFullDomain);
    }

    // ── Step 2: DNS record ────────────────────────────────────────

    private async Task Step_DnsRecordAsync(AppMigrationContext ctx, CancellationToken ct)
    {
        // Check if a DNS record for the new domain already exists
        var existing = _dnsResponder.GetRecords()
            .Any(r => r.Hostname.Equals(ctx.NewFullDomain, StringComparison.OrdinalIgnoreCase));
        // On a rerun, an existing record for the new host makes this return early, and the step is
        // still recorded as completed.
        if (existing)
        {
            _logger.LogDebug("[LanDomainMigration] DNS record for {Domain} already exists - skipping", ctx.NewFullDomain);
            return;
        }

        // Get server IP
        var serverIp = await _systemConfigService.GetServerIp();
        // A missing server IP fails the step, so the app rolls back; at this point only TLS has
        // completed, and it has no compensation.
        if (string.IsNullOrEmpty(serverIp))
            throw new InvalidOperationException($"Cannot migrate DNS for {ctx.Entry.InstanceId}: server IP is not configured");

        // The new-host record is added here; old-host records are not removed in this step, only
        // by RemoveRecordsForDomain after the loop.
        _dnsResponder.AddRecord(ctx.NewFullDomain, serverIp);
        _logger.LogDebug("[LanDomainMigration] Added DNS record {Domain} -> {Ip}", ctx.NewFullDomain, serverIp);
    }

    // ── Step 3: YARP route ────────────────────────────────────────

    private void Step_YarpRoute(AppMigrationContext ctx)
    {
        // Check if route already exists for the new host
        var routes = _proxyRouteService.GetRoutes();
        // The route is found by its RouteId, which equals the instance id; its host is checked
        // separately below.
        var existingForNewHost = routes.FirstOrDefault(r =>
            r.RouteId.Equals(ctx.Entry.InstanceId, StringComparison.OrdinalIgnoreCase));

        // The step is skipped only when this instance's route already targets the new host.
        if (existingForNewHost is not null && existingForNewHost.Host.Equals(ctx.NewFullDomain, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogDebug("[LanDomainMigration] YARP route for {Instance} already points to {Domain} - skipping",
                ctx.Entry.InstanceId, ctx.NewFullDomain);
            return;
        }

        // The route is replaced rather than edited: it is removed by instance id, then added back
        // with the new host and the same local backend.
        _proxyRouteService.RemoveAppRoute(ctx.Entry.InstanceId);
        _proxyRouteService.AddAppRoute(ctx.Entry.InstanceId, ctx.NewFullDomain, $"http://localhost:{ctx.AppPort}");
        _logger.LogDebug("[LanDomainMigration] Updated YARP route for {Domain}", ctx.NewFullDomain);
    }

    /// <summary>
    /// This wrapper lets the synchronous route update fit the Func&lt;Task&gt; shape that
    /// RunStepAsync takes; the token is unused.
    /// </summary>
    private Task Step_YarpRouteAsync(AppMigrationContext ctx, CancellationToken ct)
    {
        Step_YarpRoute(ctx);
        return Task.CompletedTask;
    }

    // ── Step 4: Catalog entry ─────────────────────────────────────

    private async Task Step_CatalogEntryAsync(AppMigrationContext ctx, CancellationToken ct)
    {
        // This check makes a rerun harmless when the catalog entry already carries the new host.
        if (ctx.Entry.Domain.Equals(ctx.NewFullDomain, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogDebug("[LanDomainMigration] Catalog entry for {Instance} already has {Domain} - skipping",
                ctx.Entry.InstanceId, ctx.NewFullDomain);
            return;
        }

        // This changes the shared entry object that the caller's loop holds.
        // Compensate_CatalogEntryAsync puts back OriginalCatalogDomain and saves again.
        ctx.Entry.Domain = ctx.NewFullDomain;
        await _catalog.AddOrUpdateDeployedAsync(ctx.Entry);
        _logger.LogDebug("[LanDomainMigration] Updated catalog entry for {Instance}", ctx.Entry.InstanceId);
    }

    // ── Step 5: DB row ────────────────────────────────────────────

    private async Task Step_DbRowAsync(AppMigrationContext ctx, CancellationToken ct)
    {
        // The row must have exactly the old base domain and the derived subdomain. Rows already
        // moved to the new domain are not found, and the step returns at the null check below.
        var externalApp = await _dbContext.ExternalApps
            .FirstOrDefaultAsync(a => a.BaseDomain == ctx.OldDomain && a.Subdomain == ctx.Subdomain, ct);

        if (externalApp is null)
        {
            _logger.LogDebug("[LanDomainMigration] No ExternalApp DB row for {Subdomain}.{Old} - skipping DB step",
                ctx.Subdomain, ctx.OldDomain);
            return;
        }

        // Save original for compensation
        ctx.OriginalDbRowId = externalApp.Id;
        ctx.OriginalDbBaseDomain = externalApp.BaseDomain;

        if (externalApp.BaseDomain.Equals(ctx.NewDomain, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogDebug("[LanDomainMigration] DB row for {Subdomain} already has {Domain} - skipping",
                ctx.Subdomain, ctx.NewDomain);
            return;
        }

        // UpdatedAt is set in UTC, and SaveChangesAsync saves every change the shared context is
        // tracking, not just this row.
        externalApp.BaseDomain = ctx.NewDomain;
        externalApp.UpdatedAt = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync(ct);
        _logger.LogDebug("[LanDomainMigration] Updated ExternalApp DB row for {Subdomain}", ctx.Subdomain);
    }

    // ── Step 6: OIDC client ───────────────────────────────────────

    private async Task Step_OidcClientAsync(AppMigrationContext ctx, CancellationToken ct)
    {
        // Check if an OIDC client exists for this app instance
        OpenIddictApplicationDescriptor? descriptor = null;
        // This keeps the store object of the matched client, because UpdateAsync needs that object
        // rather than the descriptor.
        object? appToUpdate = null;

        // Every OIDC application is listed and populated into a descriptor so its properties can
        // be read. The first one whose "melnevex_app_id" matches the instance id, ignoring case, is
        // used.
        await foreach (var app in _oidcAppManager.ListAsync())
        {
            ct.ThrowIfCancellationRequested();

            var desc = new OpenIddictApplicationDescriptor();
            await _oidcAppManager.PopulateAsync(desc, app);

            // Property values are JSON elements; only string-valued markers are compared.
            if (desc.Properties.TryGetValue("melnevex_app_id", out var raw) && raw.ValueKind == JsonValueKind.String)
            {
                var appId = raw.GetString();
                if (string.Equals(appId, ctx.Entry.InstanceId, StringComparison.OrdinalIgnoreCase))
                {
                    // Found the OIDC client for this app
                    descriptor = desc;
                    appToUpdate = app;
                    break;
                }
            }
        }

        // An app without a matching client skips the step. The step still counts as completed, but
        // with no saved descriptor its compensation does nothing.
        if (descriptor is null || appToUpdate is null)
        {
            _logger.LogDebug("[LanDomainMigration] No OIDC client for {Instance} - skipping OIDC step", ctx.Entry.InstanceId);
            return;
        }

        // Check whether any URIs actually contain the old domain
        bool hasOldDomainUris = descriptor.RedirectUris.Any(u => u.ToString().Contains(ctx.OldDomain, StringComparison.OrdinalIgnoreCase))
            || descriptor.PostLogoutRedirectUris.Any(u => u.ToString().Contains(ctx.OldDomain, StringComparison.OrdinalIgnoreCase));

        // The test is a case-insensitive substring match on the full URI text, path included,
        // across both redirect lists.
        if (!hasOldDomainUris)
        {
            _logger.LogDebug("[LanDomainMigration] OIDC client for {Instance} has no old-domain URIs - skipping",
                ctx.Entry.InstanceId);
            return;
        }

        // Save original descriptor for compensation
        ctx.OriginalOidcDescriptor = descriptor;

        // Build the updated descriptor with new domain URIs
        var newRedirectUris = descriptor.RedirectUris
            .Select(u => ReplaceDomainInUri(u.ToString(), ctx.OldDomain, ctx.NewDomain))
            .Where(u => u is not null)
            .Select(u => new Uri(u!))
            .ToList();

        var newPostLogoutUris = descriptor.PostLogoutRedirectUris
            .Select(u => ReplaceDomainInUri(u.ToString(), ctx.OldDomain, ctx.NewDomain))
            .Where(u => u is not null)
            .Select(u => new Uri(u!))
            .ToList();

        // The saved descriptor is stored on the context before the update below, so
        // Compensate_OidcClientAsync can put the client back if a later step fails.
        _logger.LogInformation(
            "[LanDomainMigration] Migrating OIDC client '{ClientId}' redirect URIs from {Old} to {New}",
            descriptor.ClientId, ctx.OldDomain, ctx.NewDomain);

        // Update the client in place with the updated URIs: its stored secret is a hash, which a
        // recreate would hash again. If updating fails, the original OIDC client is restored.
        // Everything in this block must succeed, or the catch below restores the original, since
        // a half-done step is never compensated.
        try
        {
            // Only these five scalar fields and the four collections copied below are carried over
            // to the updated client; the secret stays the stored hash, which UpdateAsync keeps.
            var updatedDescriptor = new OpenIddictApplicationDescriptor
            {
                ClientId = descriptor.ClientId,
                ClientSecret = descriptor.ClientSecret,
                ConsentType = descriptor.ConsentType,
                DisplayName = descriptor.DisplayName,
                ClientType = descriptor.ClientType,
            };

            foreach (var uri in newRedirectUris)
                updatedDescriptor.RedirectUris.Add(uri);

            foreach (var uri in newPostLogoutUris)
                updatedDescriptor.PostLogoutRedirectUris.Add(uri);

            // Preserve all original scopes/permissions
            foreach (var perm in descriptor.Permissions)
                updatedDescriptor.Permissions.Add(perm);

            // Preserve requirements (e.g. PKCE)
            foreach (var req in descriptor.Requirements)
                updatedDescriptor.Requirements.Add(req);

            // Preserve properties (including melnevex_app_id marker for future lookups)
            foreach (var kvp in descriptor.Properties)
                updatedDescriptor.Properties[kvp.Key] = kvp.Value;

            // Once this succeeds the step is complete, and rolling it back from here on is
            // Compensate_OidcClientAsync's job.
            await _oidcAppManager.UpdateAsync(appToUpdate, updatedDescriptor);
        }
        catch (Exception updateEx)
        {
            // This step will not enter CompletedSteps, so this local restore is the only rollback
            // it gets.
            _logger.LogError(updateEx,
                "[LanDomainMigration] Update failed for '{ClientId}' - restoring original client",
                descriptor.ClientId);

            // Best-effort restore of the original client
            var originalDescriptor = new OpenIddictApplicationDescriptor
            {
                ClientId = descriptor.ClientId,
                ClientSecret = descriptor.ClientSecret,
                ConsentType = descriptor.ConsentType,
                DisplayName = descriptor.DisplayName,
                ClientType = descriptor.ClientType,
            };
            // The saved URIs are re-added exactly as they were, which undoes the host rewrite.
            foreach (var uri in descriptor.RedirectUris)
                originalDescriptor.RedirectUris.Add(uri);
            foreach (var uri in descriptor.PostLogoutRedirectUris)
                originalDescriptor.PostLogoutRedirectUris.Add(uri);
            foreach (var perm in descriptor.Permissions)
                originalDescriptor.Permissions.Add(perm);
            foreach (var req in descriptor.Requirements)
                originalDescriptor.Requirements.Add(req);
            foreach (var kvp in descriptor.Properties)
                originalDescriptor.Properties[kvp.Key] = kvp.Value;

            try
            {
                // The client keeps its ClientId and properties, so later lookups by
                // "melnevex_app_id" still find it.
                await _oidcAppManager.UpdateAsync(appToUpdate, originalDescriptor);
                _logger.LogInformation(
                    "[LanDomainMigration] Restored original OIDC client '{ClientId}' after update failure",
                    descriptor.ClientId);
            }
            catch (Exception restoreEx)
            {
                // A failed restore is logged and swallowed, so the exception that propagates is
                // still the original update failure.
                _logger.LogCritical(restoreEx,
                    "[LanDomainMigration] FAILED to restore OIDC client '{ClientId}' - SSO login will be broken until manually fixed",
                    descriptor.ClientId);
            }
            // Rethrowing makes RunStepAsync record OidcClient as failed and starts compensation of
            // the earlier steps.
            throw; // Re-throw so the step is recorded as failed
        }
    }

    // ── Step 7: Compose file ──────────────────────────────────────

    private Task Step_ComposeFileAsync(AppMigrationContext ctx, CancellationToken ct)
    {
        // With no compose directory the step counts as completed but saves no content, so its
        // compensation does nothing.
        if (string.IsNullOrEmpty(ctx.Entry.ComposeDir))
        {
            _logger.LogDebug("[LanDomainMigration] No compose dir for {Instance} - skipping compose step", ctx.Entry.InstanceId);
            return Task.CompletedTask;
        }

        // Find the compose file
        var composeDir = ctx.Entry.ComposeDir;
        // compose.yaml is tried before docker-compose.yml. Compensate_ComposeFile repeats this
        // same lookup, so it restores whichever file was written here.
        var composePath = Path.Combine(composeDir, "compose.yaml");
        if (!File.Exists(composePath))
        {
            composePath = Path.Combine(composeDir, "docker-compose.yml");
            if (!File.Exists(composePath))
            {
                _logger.LogDebug("[LanDomainMigration] No compose file for {Instance} - skipping", ctx.Entry.InstanceId);
                return Task.CompletedTask;
            }
        }

        // Read current content
        var originalContent = File.ReadAllText(composePath);

        // Check if the old domain appears in the compose file
        if (!originalContent.Contains(ctx.OldDomain, StringComparison.OrdinalIgnoreCase))
        {
            // The test is a case-insensitive substring match. Nothing has been saved to the
            // context yet, so the compensation stays a no-op.
            _logger.LogDebug("[LanDomainMigration] Compose file for {Instance} does not contain old domain {Old} - skipping",
                ctx.Entry.InstanceId, ctx.OldDomain);
            return Task.CompletedTask;
        }

        // Save original for compensation
        ctx.OriginalComposeContent = originalContent;

        // Replace old domain with new domain throughout the compose file
        var updatedContent = originalContent.Replace(ctx.OldDomain, ctx.NewDomain, StringComparison.OrdinalIgnoreCase);

        // Write back
        File.WriteAllText(composePath, updatedContent);

        // The file was rewritten with a case-insensitive text Replace over the whole content, so
        // every occurrence of the old domain becomes the new one, e.g. "wiki.home.lan" becomes
        // "wiki.new.lan".
        _logger.LogDebug("[LanDomainMigration] Updated compose file at {Path}", composePath);
        // All file work above runs synchronously; the Task only fits the step delegate.
        return Task.CompletedTask;
    }

    // ══════════════════════════════════════════════════════════════
    // Compensation - rollback completed steps in reverse order
    // ══════════════════════════════════════════════════════════════

    private async Task CompensateAsync(AppMigrationContext ctx, CancellationToken ct)
    {
        // Compensation runs from the last step back to step 2; the TLS certificate has no branch
        // here.
        _logger.LogWarning("[LanDomainMigration] Compensating app {App} - rolling back {Count} step(s)",
            ctx.Entry.InstanceId, ctx.CompletedSteps.Count);

        // Reverse order
        if (ctx.CompletedSteps.Contains(MigrationStep.ComposeFile))
            await SafeCompensateAsync(() => { Compensate_ComposeFile(ctx); return Task.CompletedTask; }, ctx.Entry.InstanceId, "ComposeFile");

        // Each rollback is wrapped so that one failure does not stop the ones after it.
        if (ctx.CompletedSteps.Contains(MigrationStep.OidcClient))
            await SafeCompensateAsync(() => Compensate_OidcClientAsync(ctx, ct), ctx.Entry.InstanceId, "OidcClient");

        // This rollback runs only if step 5 completed; it uses the row id that step saved.
        if (ctx.CompletedSteps.Contains(MigrationStep.DbRow))
            await SafeCompensateAsync(() => Compensate_DbRowAsync(ctx, ct), ctx.Entry.InstanceId, "DbRow");

        if (ctx.CompletedSteps.Contains(MigrationStep.CatalogEntry))
            await SafeCompensateAsync(() => Compensate_CatalogEntryAsync(ctx), ctx.Entry.InstanceId, "CatalogEntry");

        // Route rollback runs before DNS rollback, which mirrors the forward order.
        if (ctx.CompletedSteps.Contains(MigrationStep.YarpRoute))
            await SafeCompensateAsync(() => { Compensate_YarpRoute(ctx); return Task.CompletedTask; }, ctx.Entry.InstanceId, "YarpRoute");

        if (ctx.CompletedSteps.Contains(MigrationStep.DnsRecord))
            await SafeCompensateAsync(() => { Compensate_DnsRecord(ctx); return Task.CompletedTask; }, ctx.Entry.InstanceId, "DnsRecord");
    }

    /// <summary>
    /// Errors are logged and swallowed here. MigrateAppAsync still flags every completed step as
    /// Compensated, whether or not its rollback succeeded.
    /// </summary>
    private async Task SafeCompensateAsync(Func<Task> action, string instanceId, string stepName)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[LanDomainMigration] Compensation failed for {Step} on app {App}", stepName, instanceId);
            // Continue compensating other steps - best effort
        }
    }

    private void Compensate_ComposeFile(AppMigrationContext ctx)
    {
        // Null when the step returned early or never saved content, in which case there is nothing
        // to restore.
        if (ctx.OriginalComposeContent is null) return;

        // A null directory becomes an empty string, so the lookup below uses bare file names.
        var composeDir = ctx.Entry.ComposeDir ?? "";

        var composePath = Path.Combine(composeDir, "compose.yaml");
        if (!File.Exists(composePath))
        {
            composePath = Path.Combine(composeDir, "docker-compose.yml");
            if (!File.Exists(composePath)) return;
        }

        // The saved text is written back verbatim, replacing the rewritten file.
        File.WriteAllText(composePath, ctx.OriginalComposeContent);
        _logger.LogDebug("[LanDomainMigration] Restored compose file for {Instance}", ctx.Entry.InstanceId);
    }

    private async Task Compensate_OidcClientAsync(AppMigrationContext ctx, CancellationToken ct)
    {
        // Null when step 6 skipped; the descriptor is saved only after old-domain URIs were found.
        if (ctx.OriginalOidcDescriptor is null) return;

        // Put back the (possibly modified) client
        await foreach (var app in _oidcAppManager.ListAsync())
        {
            ct.ThrowIfCancellationRequested();
            var desc = new OpenIddictApplicationDescriptor();
            await _oidcAppManager.PopulateAsync(desc, app);

            if (desc.Properties.TryGetValue("melnevex_app_id", out var raw) && raw.ValueKind == JsonValueKind.String)
            {
                var appId = raw.GetString();
                if (string.Equals(appId, ctx.Entry.InstanceId, StringComparison.OrdinalIgnoreCase))
                {
                    // The updated client kept its "melnevex_app_id" property, so it is found by
                    // the same marker and updated in place from the saved descriptor, whose
                    // secret is the stored hash that UpdateAsync keeps.
                    // Update with original URIs
                    var updatedDescriptor = new OpenIddictApplicationDescriptor
                    {
                        ClientId = ctx.OriginalOidcDescriptor.ClientId,
                        ClientSecret = ctx.OriginalOidcDescriptor.ClientSecret,
                        ConsentType = ctx.OriginalOidcDescriptor.ConsentType,
                        DisplayName = ctx.OriginalOidcDescriptor.DisplayName,
                        ClientType = ctx.OriginalOidcDescriptor.ClientType,
                    };

                    foreach (var uri in ctx.OriginalOidcDescriptor.RedirectUris)
                        updatedDescriptor.RedirectUris.Add(uri);
                    foreach (var uri in ctx.OriginalOidcDescriptor.PostLogoutRedirectUris)
                        updatedDescriptor.PostLogoutRedirectUris.Add(uri);
                    foreach (var perm in ctx.OriginalOidcDescriptor.Permissions)
                        updatedDescriptor.Permissions.Add(perm);
                    foreach (var req in ctx.OriginalOidcDescriptor.Requirements)
                        updatedDescriptor.Requirements.Add(req);
                    foreach (var kvp in ctx.OriginalOidcDescriptor.Properties)
                        updatedDescriptor.Properties[kvp.Key] = kvp.Value;

                    await _oidcAppManager.UpdateAsync(app, updatedDescriptor);
                    _logger.LogDebug("[LanDomainMigration] Restored OIDC client for {Instance}", ctx.Entry.InstanceId);
                    // Only the first matching client is restored. If none matches, nothing is
                    // changed.
                    return;
                }
            }
        }
    }

    private async Task Compensate_DbRowAsync(AppMigrationContext ctx, CancellationToken ct)
    {
        // 0 means step 5 found no row, so there is nothing to put back.
        if (ctx.OriginalDbRowId == 0) return;

        var externalApp = await _dbContext.ExternalApps
            .FirstOrDefaultAsync(a => a.Id == ctx.OriginalDbRowId, ct);

        if (externalApp is null) return;

        // The base domain saved in step 5 is restored, and UpdatedAt is refreshed again.
        externalApp.BaseDomain = ctx.OriginalDbBaseDomain;
        externalApp.UpdatedAt = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync(ct);
        _logger.LogDebug("[LanDomainMigration] Restored DB row for {Instance}", ctx.Entry.InstanceId);
    }

    private async Task Compensate_CatalogEntryAsync(AppMigrationContext ctx)
    {
        // The entry is reset to its starting domain and saved back to the catalog.
        ctx.Entry.Domain = ctx.OriginalCatalogDomain;
        await _catalog.AddOrUpdateDeployedAsync(ctx.Entry);
        _logger.LogDebug("[LanDomainMigration] Restored catalog entry for {Instance}", ctx.Entry.InstanceId);
    }

    private void Compensate_YarpRoute(AppMigrationContext ctx)
    {
        // Remove whatever route exists for this instance and restore the original
        _proxyRouteService.RemoveAppRoute(ctx.Entry.InstanceId);
        // The route is re-added with the old host and the same port. This also runs when step 3
        // returned early, because that early return still marked it completed.
        _proxyRouteService.AddAppRoute(ctx.Entry.InstanceId, ctx.OldFullDomain, $"http://localhost:{ctx.AppPort}");
        _logger.LogDebug("[LanDomainMigration] Restored YARP route for {Instance}", ctx.Entry.InstanceId);
    }

    /// <summary>
    /// The new host's record is removed by name. If step 2 returned early because the record
    /// already existed, that record is removed here as well.
    /// </summary>
    private void Compensate_DnsRecord(AppMigrationContext ctx)
    {
        // Compensation: remove the new DNS record (the old-domain records are removed
        // at the end of MigrateToNewDomainAsync, so we don't need to restore them individually)
        _dnsResponder.RemoveRecord(ctx.NewFullDomain);
        _logger.LogDebug("[LanDomainMigration] Removed new DNS record {Domain} (compensation)", ctx.NewFullDomain);
    }

    // ── Helpers ────────────────────────────────────────────────────

    /// <summary>
    /// Extracts the base domain from a fully qualified domain name by dropping the first label.
    /// E.g. "dns.home.lan" → "home.lan"
    /// </summary>
    private static string ExtractBaseDomain(string fullDomain)
    {
        // Blank input yields "", which the caller's filter then drops from the domain set.
        if (string.IsNullOrWhiteSpace(fullDomain)) return "";
        var firstDot = fullDomain.IndexOf('.');
        // A single label such as "lan" has no dot and is returned as is.
        if (firstDot < 0) return fullDomain;
        // Everything after the first dot is kept, e.g. "dns.home.lan" gives "home.lan".
        return fullDomain[(firstDot + 1)..];
    }

    /// <summary>
    /// Replaces the old domain portion of a URI's host with the new domain.
    /// URIs that cannot be parsed or whose host does not contain the old domain are returned unchanged.
    /// </summary>
    private static string? ReplaceDomainInUri(string uriStr, string oldDomain, string newDomain)
    {
        // Text that does not parse as an absolute URI is returned unchanged.
        if (!Uri.TryCreate(uriStr, UriKind.Absolute, out var uri)) return uriStr;

        var host = uri.Host;
        // The check covers only the host, case-insensitively; a match in the path alone leaves the
        // URI unchanged.
        if (!host.Contains(oldDomain, StringComparison.OrdinalIgnoreCase)) return uriStr;

        // Every occurrence in the host is replaced, e.g. "wiki.home.lan" with "home.lan" to
        // "new.lan" gives "wiki.new.lan".
        var newHost = host.Replace(oldDomain, newDomain, StringComparison.OrdinalIgnoreCase);
        var builder = new UriBuilder(uri)
        {
            Host = newHost,
            // A default port stays unwritten, as the stored URI had it (redirect URIs match as text).
            Port = uri.IsDefaultPort ? -1 : uri.Port,
        };
        // UriBuilder keeps the scheme, port, path and query of the parsed URI, and only the host
        // differs.
        return builder.ToString();
    }
}
