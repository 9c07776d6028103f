/*
 * Implements the admin console's agent client by calling the platform services in the same
 * process, so every operation is a direct method call rather than a remote request. Almost every
 * method forwards its arguments to one injected service and copies the returned object field by
 * field into the web layer's DTO types, so the web side never holds platform model instances. Some
 * methods turn failures into a false or null result, while others let exceptions reach the caller.
 * System configuration also serves as a key-value store for backup and replication settings, which
 * the setup, update, read and replication methods share through the same "Backup:" keys.
 */
using MelneVex.Platform.Services.Services;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Services.Models;
using MelneVex.Platform.Services.Endpoints;
using MelneVex.Platform.Services.AppStore;

namespace BradeTro.Web.Services.Agent;

/// <summary>
/// Apart from the injected services this class holds no state. The boolean wrappers built on
/// try/catch swallow every exception and report only false, so a caller that needs the reason must
/// rely on the service's own logging.
/// </summary>
public class DirectAgentClient : IAgentClient
{
    private readonly SystemService _systemService;
    private readonly UpdateService _updateService;
    /// <summary>
    /// Besides the typed storage root, LAN domain and server IP settings, this service's
    /// ExtraProperties dictionary holds the string-valued "Backup:" keys that the backup and
    /// replication methods below read and write.
    /// </summary>
    private readonly SystemConfigService _systemConfigService;
    private readonly DnsResponderService _dnsResponderService;
    private readonly AppDiscoveryService _appDiscoveryService;
    private readonly DiskHealthService _diskHealthService;
    private readonly NetworkService _networkService;
    private readonly ApiAuditService _apiAuditService;
    private readonly TailscaleService _tailscaleService;
    private readonly AdaptiveSecurityService _adaptiveSecurityService;
    private readonly LocalCaService _localCaService;
    private readonly StorageService _storageService;
    /// <summary>
    /// Plain app-store deploy, undeploy and update go through this deployer. SSO-aware deploy and
    /// undeploy use the separate service on the next line, so the caller picks the path by choosing
    /// which method to call.
    /// </summary>
    private readonly IAppDeployer _appDeploymentService;
    private readonly SsoAwareDeploymentService _ssoAwareDeploymentService;
    private readonly AppPackageValidator _appPackageValidator;
    private readonly IPostgresService _postgresService;
    private readonly IRedisService _redisService;
    private readonly PhysicalPermissionService _physicalPermissionService;
    private readonly OledService _oledService;
    private readonly DnsService _dnsService;
    /// <summary>
    /// The backup engine owns status, the enabled switch and restore jobs. The restic service is
    /// used directly for snapshot listing, plain restore, repository checks, retention and copying
    /// to a replication target.
    /// </summary>
    private readonly BackupEngine _backupEngine;
    private readonly IContainerService _containerService;
    private readonly IResticService _resticService;
    private readonly ILogger<DirectAgentClient> _logger;
    private readonly LanDomainMigrationService _lanDomainMigrationService;

    /// <summary>
    /// Stores every dependency as given, with no null checks. A missing service surfaces only when
    /// a method that uses it is called, except the domain migration service, whose absence
    /// MigrateLanDomainAsync reports with its own exception.
    /// </summary>
    public DirectAgentClient(
        SystemService systemService,
        UpdateService updateService,
        SystemConfigService systemConfigService,
        DnsResponderService dnsResponderService,
        AppDiscoveryService appDiscoveryService,
        DiskHealthService diskHealthService,
        NetworkService networkService,
        ApiAuditService apiAuditService,
        TailscaleService tailscaleService,
        AdaptiveSecurityService adaptiveSecurityService,
        LocalCaService localCaService,
        StorageService storageService,
        IAppDeployer appDeploymentService,
        SsoAwareDeploymentService ssoAwareDeploymentService,
        AppPackageValidator appPackageValidator,
        IPostgresService postgresService,
        IRedisService redisService,
        PhysicalPermissionService physicalPermissionService,
        OledService oledService,
        DnsService dnsService,
        BackupEngine backupEngine,
        IContainerService containerService,
        IResticService resticService,
        LanDomainMigrationService lanDomainMigrationService,
        ILogger<DirectAgentClient> logger)
    {
        _systemService = systemService;
        _updateService = updateService;
        _systemConfigService = systemConfigService;
        _dnsResponderService = dnsResponderService;
        _appDiscoveryService = appDiscoveryService;
        _diskHealthService = diskHealthService;
        _networkService = networkService;
        _apiAuditService = apiAuditService;
        _tailscaleService = tailscaleService;
        _adaptiveSecurityService = adaptiveSecurityService;
        _localCaService = localCaService;
        _storageService = storageService;
        _appDeploymentService = appDeploymentService;
        _ssoAwareDeploymentService = ssoAwareDeploymentService;
        _appPackageValidator = appPackageValidator;
        _postgresService = postgresService;
        _redisService = redisService;
        _physicalPermissionService = physicalPermissionService;
        _oledService = oledService;
        _dnsService = dnsService;
        _backupEngine = backupEngine;
        _containerService = containerService;
        _resticService = resticService;
        _lanDomainMigrationService = lanDomainMigrationService;
        _logger = logger;
    }

    public Task<bool> IsAgentAvailableAsync()
    {
        // Direct mode is always available
        return Task.FromResult(true);
    }

    /// <summary>
    /// Any exception from the display service, of any type, becomes false, so the caller learns
    /// only that the two lines were not shown.
    /// </summary>
    public async Task<bool> DisplayOnOledAsync(string line1, string line2)
    {
        try
        {
            await _oledService.DisplayAsync(line1, line2);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Follows the same rule as DisplayOnOledAsync: completion gives true and any exception gives
    /// false.
    /// </summary>
    public async Task<bool> ClearOledAsync()
    {
        try
        {
            await _oledService.ClearAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the DNS service's own task, so both its boolean result and any exception pass
    /// through to the caller unchanged.
    /// </summary>
    public Task<bool> RegisterDomainAsync(string domain, string ipAddress)
    {
        return _dnsService.RegisterDomainAsync(domain, ipAddress);
    }

    public Task<bool> UnregisterDomainAsync(string domain)
    {
        return _dnsService.UnregisterDomainAsync(domain);
    }

    /// <summary>
    /// The DNS service returns its list synchronously, and the list is wrapped in a completed task.
    /// This method makes no copy of it.
    /// </summary>
    public Task<List<string>> GetRegisteredDomainsAsync()
    {
        return Task.FromResult(_dnsService.GetRegisteredDomains());
    }

    /// <summary>
    /// Keeps only name, path and status for each discovered app. An empty discovery yields an empty
    /// list.
    /// </summary>
    public async Task<List<AppDiscoveryInfo>> DiscoverAppsAsync()
    {
        var apps = await _appDiscoveryService.DiscoverAppsAsync();
        return apps.Select(a => new AppDiscoveryInfo
        {
            Name = a.Name,
            Path = a.Path,
            Status = a.Status
        }).ToList();
    }

    /// <summary>
    /// Reads the stats object through reflection, looking up Uptime, CpuTemp, Hostname, Timestamp
    /// and Memory by name. Each `is long` or `is double` pattern matches only when the boxed value
    /// has exactly that type, so a missing property, a null value or another numeric type falls
    /// back to the default. For example, an Uptime boxed as int 3600 yields 0, not 3600. Hostname
    /// falls back to an empty string and Timestamp to the current UTC time.
    /// </summary>
    public Task<SystemStats> GetSystemStatsAsync()
    {
        // Get stats from SystemService
        var stats = _systemService.GetStats();

        // Read the stats object's properties into SystemStats
        var result = new SystemStats
        {
            Uptime = stats.GetType().GetProperty("Uptime")?.GetValue(stats) is long u ? u : 0,
            CpuTemp = stats.GetType().GetProperty("CpuTemp")?.GetValue(stats) is double t ? t : 0,
            Hostname = stats.GetType().GetProperty("Hostname")?.GetValue(stats) as string ?? "",
            Timestamp = stats.GetType().GetProperty("Timestamp")?.GetValue(stats) is DateTime dt ? dt : DateTime.UtcNow
        };

        // Handle nested Memory object
        var memObj = stats.GetType().GetProperty("Memory")?.GetValue(stats);
        // When there is no Memory property or its value is null, Memory keeps whatever value
        // SystemStats initializes it to. When it is present, TotalMB, AvailableMB and UsedMB
        // follow the same exact-type rule, so each is 0 unless boxed as long. UsedMB is copied as
        // reported, not computed from the other two.
        if (memObj != null)
        {
            result.Memory = new MemoryInfo
            {
                TotalMB = memObj.GetType().GetProperty("TotalMB")?.GetValue(memObj) is long tm ? tm : 0,
                AvailableMB = memObj.GetType().GetProperty("AvailableMB")?.GetValue(memObj) is long am ? am : 0,
                UsedMB = memObj.GetType().GetProperty("UsedMB")?.GetValue(memObj) is long um ? um : 0,
            };
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// Calls the service synchronously and returns an already completed task, so the shutdown has
    /// been requested by the time the caller's await resumes. Because the method is not async, any
    /// exception from the service is thrown straight from this call rather than stored on a task.
    /// </summary>
    public Task ShutdownAsync()
    {
        _systemService.Shutdown();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Has the same synchronous shape as ShutdownAsync: the restart request completes before the
    /// task is returned, and exceptions are thrown directly.
    /// </summary>
    public Task RestartAsync()
    {
        _systemService.Restart();
        return Task.CompletedTask;
    }

    /// <summary>
    /// RestartPlatform is a separate service call from the full Restart above. It follows the same
    /// throw-before-return rule.
    /// </summary>
    public Task RestartPlatformAsync()
    {
        _systemService.RestartPlatform();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies every reported disk into a summary. The SMART counters for reallocated, pending and
    /// offline-uncorrectable sectors, power-on hours and temperature are kept, and any per-disk
    /// ErrorMessage is carried alongside them.
    /// </summary>
    public async Task<List<DiskHealthSummary>> GetDiskHealthAsync()
    {
        var results = await _diskHealthService.GetAllDiskHealthAsync();
        return results.Select(d => new DiskHealthSummary
        {
            Device = d.Device,
            Name = d.Name,
            Size = d.Size,
            Model = d.Model,
            IsRotational = d.IsRotational,
            SmartAvailable = d.SmartAvailable,
            OverallStatus = d.OverallStatus,
            Temperature = d.Temperature,
            PowerOnHours = d.PowerOnHours,
            ReallocatedSectors = d.ReallocatedSectors,
            CurrentPendingSectors = d.CurrentPendingSectors,
            OfflineUncorrectable = d.OfflineUncorrectable,
            ErrorMessage = d.ErrorMessage
        }).ToList();
    }

    /// <summary>
    /// A null alert from the service is returned as null. Otherwise the level and message are
    /// copied and each affected disk is mapped with the same fields as GetDiskHealthAsync.
    /// AffectedDisks must be non-null here, because Select is called on it directly.
    /// </summary>
    public async Task<DiskHealthAlert> GetDiskAlertsAsync()
    {
        var alert = await _diskHealthService.CheckDiskHealthAlertsAsync();
        if (alert == null) return null;

        return new DiskHealthAlert
        {
            Level = alert.Level,
            Message = alert.Message,
            AffectedDisks = alert.AffectedDisks.Select(d => new DiskHealthSummary
            {
                Device = d.Device,
                Name = d.Name,
                Size = d.Size,
                Model = d.Model,
                IsRotational = d.IsRotational,
                SmartAvailable = d.SmartAvailable,
                OverallStatus = d.OverallStatus,
                Temperature = d.Temperature,
                PowerOnHours = d.PowerOnHours,
                ReallocatedSectors = d.ReallocatedSectors,
                CurrentPendingSectors = d.CurrentPendingSectors,
                OfflineUncorrectable = d.OfflineUncorrectable,
                ErrorMessage = d.ErrorMessage
            }).ToList()
        };
    }

    /// <summary>
    /// The action list is replayed inside a delegate handed to ApplyWithFailsafeAsync, so the
    /// network service decides when the DNS changes run relative to its backup and failsafe timer.
    /// Unknown types, a null type, and actions missing a hostname (or, for adds, an IP) are skipped
    /// without error. The delegate still returns true in those cases.
    /// </summary>
    public async Task<NetworkFailsafeResult?> ApplyNetworkChangeAsync(string description, List<NetworkActionRequest> actions)
    {
        try
        {
            var result = await _networkService.ApplyWithFailsafeAsync(description, async () =>
            {
                foreach (var action in actions)
                {
                    // ToLowerInvariant gives the same result under every culture, so "DNS_Add"
                    // matches dns_add regardless of the server's locale. A null Type makes the
                    // switch value null, which matches no case.
                    switch (action.Type?.ToLowerInvariant())
                    {
                        // The service call takes the IP address first and the hostname second, the
                        // reverse of the order checked in the condition.
                        case "dns_add":
                            if (action.Hostname != null && action.IpAddress != null)
                                await _networkService.AddDnsEntryAsync(action.IpAddress, action.Hostname);
                            break;
                        case "dns_remove":
                            if (action.Hostname != null)
                                await _networkService.RemoveDnsEntryAsync(action.Hostname);
                            break;
                    }
                }
                // Returning true reports the batch as successful to the failsafe wrapper, even
                // when every action was skipped.
                return true;
            });

            // The failsafe fields are copied so the caller can see whether a failsafe is active,
            // its timeout and the BackupId. BackupId is the kind of identifier the confirm and
            // rollback methods below take as their argument.
            return new NetworkFailsafeResult
            {
                Success = result.Success,
                Message = result.Message,
                BackupId = result.BackupId,
                FailsafeActive = result.FailsafeActive,
                FailsafeTimeoutSeconds = result.FailsafeTimeoutSeconds
            };
        }
        catch (Exception ex)
        {
            // Any exception, whether from the failsafe wrapper or from an action, is logged with
            // its message and becomes null. Null therefore means an exception occurred and there
            // is no failsafe result. Whether any action had already run is not reported.
            _logger.LogError(ex, "Failed to apply network change: {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Confirm and rollback come in two forms. These take an explicit backup ID, while
    /// ConfirmNetworkChangesAsync and RollbackNetworkChangesAsync further down act on the service's
    /// latest change. Exceptions pass through to the caller.
    /// </summary>
    public async Task ConfirmNetworkChangeAsync(string backupId)
    {
        await _networkService.ConfirmChangeAsync(backupId);
    }

    public async Task<bool> RollbackNetworkChangeAsync(string backupId)
    {
        return await _networkService.RollbackAsync(backupId);
    }

    public Task<List<string>> GetNetworkBackupsAsync()
    {
        return _networkService.ListBackupsAsync();
    }

    /// <summary>
    /// The count is passed straight to the service, and the default of 100 applies only when the
    /// caller omits it. Each entry keeps the client IP, user agent, username and auth type along
    /// with timing and status.
    /// </summary>
    public async Task<List<ApiAuditEntry>> GetApiAuditLogsAsync(int count = 100)
    {
        var logs = await _apiAuditService.GetRecentCallsAsync(count);
        return logs.Select(l => new ApiAuditEntry
        {
            Timestamp = l.Timestamp,
            Method = l.Method,
            Path = l.Path,
            StatusCode = l.StatusCode,
            ResponseTimeMs = l.ResponseTimeMs,
            ClientIp = l.ClientIp,
            UserAgent = l.UserAgent,
            Username = l.Username,
            AuthType = l.AuthType,
            ErrorMessage = l.ErrorMessage
        }).ToList();
    }

    /// <summary>
    /// The cutoff is the current UTC time minus olderThanDays. With the default of 30, a call at
    /// noon targets entries from before noon thirty days earlier. Zero puts the cutoff at the
    /// current instant, and a negative value moves it into the future. Any exception becomes false.
    /// </summary>
    public async Task<bool> ClearApiAuditLogsAsync(int olderThanDays = 30)
    {
        try
        {
            await _apiAuditService.ClearOldLogsAsync(DateTime.UtcNow.AddDays(-olderThanDays));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A result is always built here, so this method never returns null itself. Peers must be
    /// non-null because it is enumerated directly. Each peer keeps its host name, Tailscale IP,
    /// online flag and last-seen time.
    /// </summary>
    public async Task<TailscaleStatus?> GetTailscaleStatusAsync()
    {
        var status = await _tailscaleService.GetStatusAsync();
        return new TailscaleStatus
        {
            IsInstalled = status.IsInstalled,
            IsConnected = status.IsConnected,
            TailscaleIP = status.TailscaleIP,
            DeviceName = status.DeviceName,
            AccountName = status.AccountName,
            Peers = status.Peers.Select(p => new TailscalePeer
            {
                HostName = p.HostName,
                TailscaleIP = p.TailscaleIP,
                IsOnline = p.IsOnline,
                LastSeen = p.LastSeen
            }).ToList()
        };
    }

    public Task<bool> ConnectTailscaleAsync()
    {
        return _tailscaleService.ConnectAsync();
    }

    public Task<bool> DisconnectTailscaleAsync()
    {
        return _tailscaleService.DisconnectAsync();
    }

    public Task<string?> GetCurrentVersionAsync()
    {
        return _updateService.GetCurrentVersionAsync();
    }

    /// <summary>
    /// The service's result is mapped unconditionally, so a completed call always yields a non-null
    /// UpdateCheckResult. That object carries both versions, the availability flag, release notes,
    /// note and check time.
    /// </summary>
    public async Task<UpdateCheckResult?> CheckForUpdatesAsync()
    {
        var info = await _updateService.CheckForUpdatesAsync();
        return new UpdateCheckResult
        {
            CurrentVersion = info.CurrentVersion,
            LatestVersion = info.LatestVersion,
            UpdateAvailable = info.UpdateAvailable,
            ReleaseNotes = info.ReleaseNotes,
            Note = info.Note,
            CheckedAt = info.CheckedAt
        };
    }

    /// <summary>
    /// This method, GetUpdateStatusAsync, and the staged and rollback methods below all share one
    /// UpdateProgressStatus mapping of IsUpdating, Stage, Message and Progress. A status from any of them
    /// can therefore be read the same way.
    /// </summary>
    public async Task<UpdateProgressStatus?> ApplyUpdateAsync()
    {
        var status = await _updateService.ApplyUpdateAsync();
        return new UpdateProgressStatus
        {
            IsUpdating = status.IsUpdating,
            Stage = status.Stage,
            Message = status.Message,
            Progress = status.Progress
        };
    }

    public async Task<UpdateProgressStatus?> GetUpdateStatusAsync()
    {
        var status = await _updateService.GetStatusAsync();
        return new UpdateProgressStatus
        {
            IsUpdating = status.IsUpdating,
            Stage = status.Stage,
            Message = status.Message,
            Progress = status.Progress
        };
    }

    /// <summary>
    /// Staging and applying are separate calls. The package stream and file name go to
    /// StageFromFileAsync here, and ApplyStagedPlatformUpdateAsync later applies whatever the
    /// update service has staged. This method itself does not read from the stream.
    /// </summary>
    public async Task<UpdateProgressStatus?> StagePlatformUpdateFileAsync(Stream package, string fileName)
    {
        var status = await _updateService.StageFromFileAsync(package, fileName);
        return new UpdateProgressStatus
        {
            IsUpdating = status.IsUpdating,
            Stage = status.Stage,
            Message = status.Message,
            Progress = status.Progress
        };
    }

    public async Task<UpdateProgressStatus?> ApplyStagedPlatformUpdateAsync()
    {
        var status = await _updateService.ApplyStagedAsync();
        return new UpdateProgressStatus
        {
            IsUpdating = status.IsUpdating,
            Stage = status.Stage,
            Message = status.Message,
            Progress = status.Progress
        };
    }

    /// <summary>
    /// Rollback returns the resulting status in the same shape as the other update calls.
    /// Exceptions from the service are not caught here.
    /// </summary>
    public async Task<UpdateProgressStatus?> RollbackPlatformUpdateAsync()
    {
        var status = await _updateService.RollbackAsync();
        return new UpdateProgressStatus
        {
            IsUpdating = status.IsUpdating,
            Stage = status.Stage,
            Message = status.Message,
            Progress = status.Progress
        };
    }

    /// <summary>
    /// Each history entry keeps its from and to versions, the time it was applied, its status and
    /// its message, in the order the service returns them.
    /// </summary>
    public async Task<List<UpdateHistoryItem>> GetUpdateHistoryAsync()
    {
        var history = await _updateService.GetUpdateHistoryAsync();
        return history.Select(e => new UpdateHistoryItem(
            e.FromVersion,
            e.ToVersion,
            e.AppliedAt,
            e.Status,
            e.Message)).ToList();
    }

    /// <summary>
    /// Physical permission calls are keyed by operationId. A request registers the operation with
    /// its description, and the check and grant methods below take the same ID. The service is
    /// synchronous, so each result is wrapped in a completed task.
    /// </summary>
    public Task<bool> RequestPhysicalPermissionAsync(string operationId, string description)
    {
        var result = _physicalPermissionService.RequestPermission(operationId, description);
        return Task.FromResult(result);
    }

    /// <summary>
    /// The status object is dereferenced without a null check and always mapped, so this method
    /// never returns null itself even though its return type allows it.
    /// </summary>
    public Task<PhysicalPermissionStatus?> CheckPhysicalPermissionAsync(string operationId)
    {
        var status = _physicalPermissionService.CheckPermission(operationId);
        return Task.FromResult<PhysicalPermissionStatus?>(new PhysicalPermissionStatus
        {
            OperationId = status.OperationId,
            Granted = status.Granted,
            Expired = status.Expired,
            Description = status.Description
        });
    }

    public Task<bool> GrantPhysicalPermissionAsync(string operationId)
    {
        var result = _physicalPermissionService.GrantPermission(operationId);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Makes two separate lookups for the same IP: the security level and the authentication level
    /// required for it. Both reach the DTO as their ToString text, and the IP is echoed back
    /// unchanged.
    /// </summary>
    public Task<SecurityLevelResult?> GetSecurityLevelAsync(string clientIp)
    {
        var level = _adaptiveSecurityService.GetSecurityLevel(clientIp);
        var requiredAuth = _adaptiveSecurityService.GetRequiredAuthLevel(clientIp);

        return Task.FromResult<SecurityLevelResult?>(new SecurityLevelResult
        {
            ClientIp = clientIp,
            Level = level.ToString(),
            AuthLevel = requiredAuth.ToString()
        });
    }

    /// <summary>
    /// Copies the eight settings one to one. UpdateSecurityConfigAsync maps the same eight fields
    /// back, so the two methods round-trip the same field set.
    /// </summary>
    public Task<AdaptiveSecurityConfigResult?> GetSecurityConfigAsync()
    {
        var config = _adaptiveSecurityService.GetConfig();
        return Task.FromResult<AdaptiveSecurityConfigResult?>(new AdaptiveSecurityConfigResult
        {
            Enabled = config.Enabled,
            HomeSubnets = config.HomeSubnets,
            LocalSubnets = config.LocalSubnets,
            HomeSessionTimeoutMinutes = config.HomeSessionTimeoutMinutes,
            LocalSessionTimeoutMinutes = config.LocalSessionTimeoutMinutes,
            RemoteSessionTimeoutMinutes = config.RemoteSessionTimeoutMinutes,
            RemoteRequires2FA = config.RemoteRequires2FA,
            RemoteRestrictedOperations = config.RemoteRestrictedOperations
        });
    }

    /// <summary>
    /// Any exception from UpdateConfig becomes false, and nothing is logged here.
    /// </summary>
    public Task<bool> UpdateSecurityConfigAsync(AdaptiveSecurityConfigResult config)
    {
        try
        {
            _adaptiveSecurityService.UpdateConfig(new AdaptiveSecurityConfigDto
            {
                Enabled = config.Enabled,
                HomeSubnets = config.HomeSubnets,
                LocalSubnets = config.LocalSubnets,
                HomeSessionTimeoutMinutes = config.HomeSessionTimeoutMinutes,
                LocalSessionTimeoutMinutes = config.LocalSessionTimeoutMinutes,
                RemoteSessionTimeoutMinutes = config.RemoteSessionTimeoutMinutes,
                RemoteRequires2FA = config.RemoteRequires2FA,
                RemoteRestrictedOperations = config.RemoteRestrictedOperations
            });
            return Task.FromResult(true);
        }
        catch
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Returns null both when there is no CA info and when the CA is not initialized, so a non-null
    /// result always has IsInitialized set to true. CertDerBase64 carries the certificate as Base64
    /// text of its DER encoding.
    /// </summary>
    public Task<CaInfo?> GetCaInfoAsync()
    {
        var caInfo = _localCaService.GetCaInfo();
        if (caInfo == null || !caInfo.IsInitialized)
            return Task.FromResult<CaInfo?>(null);

        return Task.FromResult<CaInfo?>(new CaInfo
        {
            IsInitialized = caInfo.IsInitialized,
            Subject = caInfo.Subject,
            NotBefore = caInfo.NotBefore,
            NotAfter = caInfo.NotAfter,
            Thumbprint = caInfo.Thumbprint,
            SerialNumber = caInfo.SerialNumber,
            CertDerBase64 = caInfo.CertDerBase64
        });
    }

    /// <summary>
    /// Returns the DER bytes exactly as the service provides them, null included. Unlike
    /// GetCaInfoAsync, no initialization check is made here.
    /// </summary>
    public Task<byte[]?> DownloadRootCaAsync()
    {
        return Task.FromResult(_localCaService.GetRootCaDerBytes());
    }

    /// <summary>
    /// validityDays defaults to 365 and is passed through unchecked. Success is reported only as
    /// true and the issued certificate is not returned; issued certificates are listed through
    /// GetIssuedCertificatesAsync. Any exception becomes false.
    /// </summary>
    public async Task<bool> IssueCertificateAsync(string hostname, int validityDays = 365)
    {
        try
        {
            await _localCaService.IssueLeafCertificateAsync(hostname, validityDays);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<List<IssuedCertificateInfo>> GetIssuedCertificatesAsync()
    {
        var certs = await _localCaService.GetIssuedCertificatesAsync();
        return certs.Select(c => new IssuedCertificateInfo
        {
            Filename = c.Filename,
            Subject = c.Subject,
            NotBefore = c.NotBefore,
            NotAfter = c.NotAfter,
            Thumbprint = c.Thumbprint
        }).ToList();
    }

    /// <summary>
    /// Certificates are revoked by the Filename value that GetIssuedCertificatesAsync reports, not
    /// by hostname or thumbprint.
    /// </summary>
    public Task<bool> RevokeCertificateAsync(string filename)
    {
        return Task.FromResult(_localCaService.RevokeCertificate(filename));
    }

    /// <summary>
    /// Each record keeps its hostname, address, managed flag and source. The list is built
    /// synchronously and wrapped in a completed task.
    /// </summary>
    public Task<List<DnsResponderRecord>> GetDnsRecordsAsync()
    {
        var records = _dnsResponderService.GetRecords();
        return Task.FromResult(records.Select(r => new DnsResponderRecord
        {
            Hostname = r.Hostname,
            IpAddress = r.IpAddress,
            IsManaged = r.IsManaged,
            Source = r.Source
        }).ToList());
    }

    /// <summary>
    /// True is returned unconditionally once AddRecord returns. The only failure signal is an
    /// exception, which is thrown synchronously from this call because the method is not async.
    /// </summary>
    public Task<bool> AddDnsRecordAsync(string hostname, string ipAddress)
    {
        _dnsResponderService.AddRecord(hostname, ipAddress);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Follows the same rule as AddDnsRecordAsync: true whenever RemoveRecord returns, and an
    /// exception is thrown directly otherwise.
    /// </summary>
    public Task<bool> RemoveDnsRecordAsync(string hostname)
    {
        _dnsResponderService.RemoveRecord(hostname);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Scans synchronously and maps each drive. UsedPercentage and the gigabyte fields are taken as
    /// the service computed them; nothing is recalculated here.
    /// </summary>
    public Task<List<StorageDriveInfoDto>> GetStorageDisksAsync()
    {
        var drives = _storageService.ScanAvailableDisks();
        return Task.FromResult(drives.Select(d => new StorageDriveInfoDto
        {
            Device = d.Device,
            MountPoint = d.MountPoint,
            FileSystemType = d.FileSystemType,
            TotalSizeBytes = d.TotalSizeBytes,
            AvailableBytes = d.AvailableBytes,
            UsedBytes = d.UsedBytes,
            IsReady = d.IsReady,
            IsLinuxNative = d.IsLinuxNative,
            Label = d.Label,
            UsedPercentage = d.UsedPercentage,
            TotalSizeGb = d.TotalSizeGb,
            AvailableGb = d.AvailableGb
        }).ToList());
    }

    /// <summary>
    /// AppUsages must be non-null. Each app's size is kept both in bytes and as the service's
    /// display string, and the total is kept the same way.
    /// </summary>
    public async Task<StorageUsageInfoDto> GetStorageUsageAsync()
    {
        var usage = await _storageService.GetStorageUsageAsync();
        return new StorageUsageInfoDto
        {
            StorageRoot = usage.StorageRoot,
            TotalApps = usage.TotalApps,
            TotalSizeBytes = usage.TotalSizeBytes,
            AppUsages = usage.AppUsages.Select(a => new AppStorageUsageDto
            {
                AppId = a.AppId,
                SizeBytes = a.SizeBytes,
                SizeDisplay = a.SizeDisplay
            }).ToList(),
            TotalSizeDisplay = usage.TotalSizeDisplay
        };
    }

    /// <summary>
    /// Creating and removing an app's directory tree both swallow any exception and return false.
    /// Callers therefore get no reason for a failure from these two methods.
    /// </summary>
    public async Task<bool> EnsureAppDirectoriesAsync(string appId)
    {
        try
        {
            await _storageService.EnsureAppDirectoryStructureAsync(appId);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> RemoveAppDirectoriesAsync(string appId)
    {
        try
        {
            await _storageService.RemoveAppDirectoryStructureAsync(appId);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reports whether a failsafe change is pending, how many seconds remain and which backup it
    /// belongs to. The value is mapped unconditionally.
    /// </summary>
    public async Task<FailsafeStatus?> GetNetworkFailsafeStatusAsync()
    {
        var status = await _networkService.GetFailsafeStatusAsync();
        return new FailsafeStatus
        {
            IsPending = status.IsPending,
            RemainingSeconds = status.RemainingSeconds,
            BackupId = status.BackupId
        };
    }

    /// <summary>
    /// Acts on the service's latest change, so no backup ID is needed. Exceptions pass through to
    /// the caller.
    /// </summary>
    public async Task ConfirmNetworkChangesAsync()
    {
        await _networkService.ConfirmLatestChangeAsync();
    }

    public async Task<bool> RollbackNetworkChangesAsync()
    {
        return await _networkService.RollbackLatestChangeAsync();
    }

    /// <summary>
    /// Returns only the storage root, LAN domain and server IP. The ExtraProperties that hold the
    /// backup settings are read by GetBackupConfigAsync instead.
    /// </summary>
    public Task<SystemConfigDto?> GetSystemConfigAsync()
    {
        var config = _systemConfigService.GetConfig();
        return Task.FromResult<SystemConfigDto?>(new SystemConfigDto
        {
            DefaultStorageRoot = config.DefaultStorageRoot,
            BaseLanDomain = config.BaseLanDomain,
            ServerIp = config.ServerIp
        });
    }

    /// <summary>
    /// The new root is not validated here, and any exception from the config service becomes false.
    /// </summary>
    public Task<bool> UpdateStorageRootAsync(string storageRoot)
    {
        try
        {
            _systemConfigService.UpdateStorageRoot(storageRoot);
            return Task.FromResult(true);
        }
        catch
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// LEGACY WEBUI-DRIVEN DOMAIN CHANGE.
    /// This method updates SystemConfig + DNS responder but does NOT migrate installed apps.
    /// It exists so DirectAgentClient still satisfies IAgentClient's interface; use
    /// <see cref="MigrateLanDomainAsync"/> to also migrate installed apps.
    /// </summary>
    public Task<bool> UpdateLanDomainAsync(string baseLanDomain)
    {
        try
        {
            // The old domain must be read before UpdateBaseLanDomain runs. Once that call returns,
            // the config already holds the new value, and the responder would be given the same
            // domain twice.
            var oldDomain = _systemConfigService.GetConfig().BaseLanDomain;
            _systemConfigService.UpdateBaseLanDomain(baseLanDomain);
            // GetServerIp is waited on by blocking on its task, because this method is not async.
            // The IP is then used for the default DNS records under the new domain.
            var serverIp = _systemConfigService.GetServerIp().GetAwaiter().GetResult();
            _dnsResponderService.UpdateDefaultRecordsDomain(oldDomain, baseLanDomain, serverIp);
            _logger.LogWarning(
                "[DirectAgent] UpdateLanDomainAsync (legacy) called - did NOT migrate installed apps. "
                + "Use MigrateLanDomainAsync instead. Old: {OldDomain}, New: {NewDomain}",
                oldDomain, baseLanDomain);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            // A failure in any of the three steps is logged with the target domain and becomes
            // false. Earlier steps are not undone, so the config may already hold the new domain
            // when the responder update fails.
            _logger.LogError(ex, "[DirectAgent] UpdateLanDomainAsync failed for domain {Domain}", baseLanDomain);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Delegates the whole migration, including progress reports and cancellation, to the migration
    /// service. actualCurrentDomain is forwarded as given, and null is passed on when the caller
    /// omits it.
    /// </summary>
    public async Task<LanDomainMigrationResult> MigrateLanDomainAsync(
        string newDomain,
        IProgress<(string Phase, int Completed, int Total, string? CurrentAppId)>? progress = null,
        CancellationToken cancellationToken = default,
        string? actualCurrentDomain = null)
    {
        // This check turns a missing service into an InvalidOperationException with a descriptive
        // message, instead of a NullReferenceException on the call below.
        if (_lanDomainMigrationService == null)
        {
            throw new InvalidOperationException(
                "LanDomainMigrationService is not registered. This should never happen in "
                + "production — it is registered in AgentServiceExtensions.AddMelneVexAgentServices. "
                + "If you are running a test, register a mock or the real service in the DI container.");
        }

        var result = await _lanDomainMigrationService.MigrateToNewDomainAsync(newDomain, progress, cancellationToken, actualCurrentDomain);
        return result;
    }

    public Task<bool> UpdateServerIpAsync(string serverIp)
    {
        try
        {
            _systemConfigService.UpdateServerIp(serverIp);
            return Task.FromResult(true);
        }
        catch
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Any exception from the reset becomes false. Unlike UpdateLanDomainAsync, no DNS responder
    /// update follows the reset here.
    /// </summary>
    public Task<bool> ResetSystemConfigAsync()
    {
        try
        {
            _systemConfigService.ResetToDefaults();
            return Task.FromResult(true);
        }
        catch
        {
            return Task.FromResult(false);
        }
    }

    // ===== App Store Deployment =====

    public async Task<DeploymentResultDto> StoreDeployAppAsync(AppDeployRequestDto request)
    {
        // Only the app ID, compose template, auth type, variables and subdomain are forwarded. The
        // deployer's result is copied below with its port, domain, data directory, compose
        // directory and error.
        var result = await _appDeploymentService.DeployAppAsync(new AppDeployRequest
        {
            AppId = request.AppId,
            ComposeTemplate = request.ComposeTemplate,
            AuthType = request.AuthType,
            Variables = request.Variables,
            Subdomain = request.Subdomain
        });

        return new DeploymentResultDto
        {
            Success = result.Success,
            AppId = result.AppId,
            Port = result.Port,
            Domain = result.Domain,
            DataDir = result.DataDir,
            ComposeDir = result.ComposeDir,
            Error = result.Error
        };
    }

    /// <summary>
    /// Unlike StoreDeployAppAsync, the caller supplies the base domain and an optional trusted CA
    /// path, and both go into the SSO request alongside the template and variables. The result has
    /// the same DeploymentResultDto shape as the plain deploy path.
    /// </summary>
    public async Task<DeploymentResultDto> DeployAppWithSsoAsync(
        string appId,
        string subdomain,
        string baseDomain,
        string authType,
        string composeTemplate,
        Dictionary<string, string> variables,
        string? trustedCaPath)
    {
        var result = await _ssoAwareDeploymentService.DeployWithSsoAsync(new SsoDeployRequest
        {
            AppId = appId,
            Subdomain = subdomain,
            BaseDomain = baseDomain,
            AuthType = authType,
            ComposeTemplate = composeTemplate,
            Variables = variables,
            TrustedCaPath = trustedCaPath
        });

        return new DeploymentResultDto
        {
            Success = result.Success,
            AppId = result.AppId,
            Port = result.Port,
            Domain = result.Domain,
            DataDir = result.DataDir,
            ComposeDir = result.ComposeDir,
            Error = result.Error
        };
    }

    /// <summary>
    /// Undeploys through the SSO-aware service. StoreUndeployAppAsync below is the plain
    /// counterpart, and both return the same result shape.
    /// </summary>
    public async Task<DeploymentResultDto> UndeployAppWithSsoAsync(string appId)
    {
        var result = await _ssoAwareDeploymentService.UndeployWithSsoAsync(appId);

        return new DeploymentResultDto
        {
            Success = result.Success,
            AppId = result.AppId,
            Port = result.Port,
            Domain = result.Domain,
            DataDir = result.DataDir,
            ComposeDir = result.ComposeDir,
            Error = result.Error
        };
    }

    /// <summary>
    /// Rebuilds the platform's package model from the DTOs field by field. Nulls are kept where the
    /// DTO has them: a null manifest, ports, routing, config schema or SSO section stays null. A
    /// null Fields list becomes an empty list. Only the manifest fields listed here reach the
    /// validator.
    /// </summary>
    public Task<ValidationResultDto> ValidatePackageAsync(AppManifestDto manifest, AppConfigSchemaDto? configSchema, string composeTemplate)
    {
        var package = new ExtractedAppPackage
        {
            Manifest = manifest == null ? null : new AppManifest
            {
                SchemaVersion = manifest.SchemaVersion,
                AppId = manifest.AppId,
                Name = manifest.Name,
                Version = manifest.Version,
                Category = manifest.Category,
                Ports = manifest.Ports == null ? null : new ManifestPorts
                {
                    Internal = manifest.Ports.Internal,
                    Protocol = manifest.Ports.Protocol
                },
                Routing = manifest.Routing == null ? null : new ManifestRouting
                {
                    Subdomain = manifest.Routing.Subdomain,
                    BasePath = manifest.Routing.BasePath
                }
            },
            ConfigSchema = configSchema == null ? null : new ConfigSchema
            {
                SchemaVersion = configSchema.SchemaVersion,
                AppId = configSchema.AppId,
                Fields = configSchema.Fields?.Select(f => new ConfigField
                {
                    Name = f.Name,
                    Type = f.Type,
                    Label = f.Label,
                    Required = f.Required,
                    DefaultValue = f.DefaultValue,
                    MinLength = f.MinLength,
                    InjectFrom = f.InjectFrom,
                    Options = f.Options
                }).ToList() ?? new List<ConfigField>(),
                Sso = configSchema.Sso == null ? null : new SsoConfig
                {
                    Enabled = configSchema.Sso.Enabled,
                    AutoRegister = configSchema.Sso.AutoRegister,
                    ClientName = configSchema.Sso.ClientName,
                    RedirectUriPattern = configSchema.Sso.RedirectUriPattern,
                    PostLogoutUriPattern = configSchema.Sso.PostLogoutUriPattern,
                    Scopes = configSchema.Sso.Scopes,
                    ClientAuthMethod = configSchema.Sso.ClientAuthMethod
                }
            },
            ComposeTemplate = composeTemplate
        };

        // Validation is synchronous. Valid, Errors and Warnings are passed through exactly as the
        // validator produced them; this method does not derive Valid from the error list.
        var result = _appPackageValidator.Validate(package);
        return Task.FromResult(new ValidationResultDto
        {
            Valid = result.Valid,
            Errors = result.Errors,
            Warnings = result.Warnings
        });
    }

    public async Task<DeploymentResultDto> StoreUndeployAppAsync(string appId)
    {
        var result = await _appDeploymentService.UndeployAppAsync(appId);

        return new DeploymentResultDto
        {
            Success = result.Success,
            AppId = result.AppId,
            Port = result.Port,
            Domain = result.Domain,
            DataDir = result.DataDir,
            ComposeDir = result.ComposeDir,
            Error = result.Error
        };
    }

    /// <summary>
    /// Takes only the app ID. Everything else about the update comes from the deployer, and its
    /// result is mapped like a deploy result.
    /// </summary>
    public async Task<DeploymentResultDto> StoreUpdateAppAsync(string appId)
    {
        var result = await _appDeploymentService.UpdateAppAsync(appId);

        return new DeploymentResultDto
        {
            Success = result.Success,
            AppId = result.AppId,
            Port = result.Port,
            Domain = result.Domain,
            DataDir = result.DataDir,
            ComposeDir = result.ComposeDir,
            Error = result.Error
        };
    }

    /// <summary>
    /// Lists deployed apps with their domain, port, compose directory and data directory, in the
    /// order the deployer returns them.
    /// </summary>
    public async Task<List<DeployedAppDto>> GetDeployedAppsAsync()
    {
        var apps = await _appDeploymentService.GetDeployedAppsAsync();
        return apps.Select(a => new DeployedAppDto
        {
            AppId = a.AppId,
            Domain = a.Domain,
            Port = a.Port,
            ComposeDir = a.ComposeDir,
            DataDir = a.DataDir
        }).ToList();
    }

    // ============================================================
    // Database Management
    // ============================================================

    public async Task<List<PostgresInstanceDto>> GetPostgresInstancesAsync()
    {
        // Each instance is mapped including AdminPassword, so the stored admin password is part of
        // the data handed to the web layer.
        var instances = await _postgresService.GetInstancesAsync();
        return instances.Select(i => new PostgresInstanceDto
        {
            Id = i.Id,
            Name = i.Name,
            Host = i.Host,
            Port = i.Port,
            AdminUser = i.AdminUser,
            AdminPassword = i.AdminPassword,
            IsConnected = i.IsConnected,
            Version = i.Version,
            LastChecked = i.LastChecked
        }).ToList();
    }

    /// <summary>
    /// The new instance is returned with whatever connection state, version and check time the
    /// service recorded when adding it.
    /// </summary>
    public async Task<PostgresInstanceDto> AddPostgresInstanceAsync(string name, string host, int port, string adminUser, string adminPassword)
    {
        var instance = await _postgresService.AddInstanceAsync(name, host, port, adminUser, adminPassword);
        return new PostgresInstanceDto
        {
            Id = instance.Id,
            Name = instance.Name,
            Host = instance.Host,
            Port = instance.Port,
            AdminUser = instance.AdminUser,
            AdminPassword = instance.AdminPassword,
            IsConnected = instance.IsConnected,
            Version = instance.Version,
            LastChecked = instance.LastChecked
        };
    }

    /// <summary>
    /// From here on, several Postgres database, user and access operations return the service's
    /// task directly. Their completion and exceptions therefore pass straight to the caller.
    /// </summary>
    public Task RemovePostgresInstanceAsync(string instanceId)
    {
        return _postgresService.RemoveInstanceAsync(instanceId);
    }

    public async Task<bool> TestPostgresConnectionAsync(string instanceId)
    {
        return await _postgresService.TestConnectionAsync(instanceId);
    }

    public async Task<List<PostgresDatabaseDto>> GetPostgresDatabasesAsync(string instanceId)
    {
        var databases = await _postgresService.GetDatabasesAsync(instanceId);
        return databases.Select(d => new PostgresDatabaseDto
        {
            Name = d.Name,
            Owner = d.Owner,
            Encoding = d.Encoding,
            SizeBytes = d.SizeBytes,
            SizeFormatted = d.SizeFormatted,
            TableCount = d.TableCount,
            CanConnect = d.CanConnect
        }).ToList();
    }

    public Task CreatePostgresDatabaseAsync(string instanceId, string databaseName, string owner)
    {
        return _postgresService.CreateDatabaseAsync(instanceId, databaseName, owner);
    }

    public Task DropPostgresDatabaseAsync(string instanceId, string databaseName)
    {
        return _postgresService.DropDatabaseAsync(instanceId, databaseName);
    }

    /// <summary>
    /// App database entries include the role password and the full connection string exactly as the
    /// service returns them.
    /// </summary>
    public async Task<List<AppDatabaseInfoDto>> ListAppDatabasesAsync(string instanceId)
    {
        var appDbs = await _postgresService.ListAppDatabasesAsync(instanceId);
        return appDbs.Select(i => new AppDatabaseInfoDto
        {
            AppName = i.AppName,
            AppSlug = i.AppSlug,
            DatabaseName = i.DatabaseName,
            RoleName = i.RoleName,
            Password = i.Password,
            ConnectionString = i.ConnectionString,
            Host = i.Host,
            Port = i.Port,
            CreatedAt = i.CreatedAt,
            GrantedPrivileges = i.GrantedPrivileges
        }).ToList();
    }

    /// <summary>
    /// Creates a per-app database on the given instance from the app name and slug. The database
    /// name, role, password and connection string come from the service, in the same shape as
    /// ListAppDatabasesAsync.
    /// </summary>
    public async Task<AppDatabaseInfoDto> CreateAppDatabaseAsync(string instanceId, string appName, string appSlug)
    {
        var result = await _postgresService.CreateAppDatabaseAsync(instanceId, appName, appSlug);
        return new AppDatabaseInfoDto
        {
            AppName = result.AppName,
            AppSlug = result.AppSlug,
            DatabaseName = result.DatabaseName,
            RoleName = result.RoleName,
            Password = result.Password,
            ConnectionString = result.ConnectionString,
            Host = result.Host,
            Port = result.Port,
            CreatedAt = result.CreatedAt,
            GrantedPrivileges = result.GrantedPrivileges
        };
    }

    /// <summary>
    /// Dropping takes both the database name and its role name, which match the DatabaseName and
    /// RoleName fields reported for an app database.
    /// </summary>
    public Task DropAppDatabaseAsync(string instanceId, string databaseName, string roleName)
    {
        return _postgresService.DropAppDatabaseAsync(instanceId, databaseName, roleName);
    }

    /// <summary>
    /// Breaks the database size down into table, index and TOAST bytes next to the total in bytes
    /// and formatted text.
    /// </summary>
    public async Task<PostgresDatabaseSizeDto> GetPostgresDatabaseSizeAsync(string instanceId, string databaseName)
    {
        var size = await _postgresService.GetDatabaseSizeAsync(instanceId, databaseName);
        return new PostgresDatabaseSizeDto
        {
            DatabaseName = size.DatabaseName,
            TotalBytes = size.TotalBytes,
            TotalFormatted = size.TotalFormatted,
            TableBytes = size.TableBytes,
            IndexBytes = size.IndexBytes,
            ToastBytes = size.ToastBytes
        };
    }

    public async Task<List<PostgresUserDto>> GetPostgresUsersAsync(string instanceId)
    {
        var users = await _postgresService.GetUsersAsync(instanceId);
        return users.Select(u => new PostgresUserDto
        {
            Username = u.Username,
            Superuser = u.Superuser,
            CanLogin = u.CanLogin,
            PasswordExpiry = u.PasswordExpiry,
            Databases = u.Databases,
            Roles = u.Roles
        }).ToList();
    }

    public Task CreatePostgresUserAsync(string instanceId, string username, string password, string[] roles)
    {
        return _postgresService.CreateUserAsync(instanceId, username, password, roles);
    }

    public Task DropPostgresUserAsync(string instanceId, string username)
    {
        return _postgresService.DropUserAsync(instanceId, username);
    }

    public Task UpdatePostgresUserPasswordAsync(string instanceId, string username, string newPassword)
    {
        return _postgresService.UpdateUserPasswordAsync(instanceId, username, newPassword);
    }

    /// <summary>
    /// Grant and revoke take the same four arguments. The privilege is passed as free text and is
    /// not checked here.
    /// </summary>
    public Task GrantPostgresAccessAsync(string instanceId, string username, string databaseName, string privilege)
    {
        return _postgresService.GrantDatabaseAccessAsync(instanceId, username, databaseName, privilege);
    }

    public Task RevokePostgresAccessAsync(string instanceId, string username, string databaseName, string privilege)
    {
        return _postgresService.RevokeDatabaseAccessAsync(instanceId, username, databaseName, privilege);
    }

    public async Task<List<PostgresTableDto>> GetPostgresTablesAsync(string instanceId, string databaseName)
    {
        var tables = await _postgresService.GetTablesAsync(instanceId, databaseName);
        return tables.Select(t => new PostgresTableDto
        {
            Schema = t.Schema,
            Name = t.Name,
            Owner = t.Owner,
            RowCount = t.RowCount,
            SizeBytes = t.SizeBytes,
            SizeFormatted = t.SizeFormatted
        }).ToList();
    }

    /// <summary>
    /// Columns, Indexes and ForeignKeys must each be non-null, because each one is enumerated
    /// directly.
    /// </summary>
    public async Task<PostgresTableSchemaDto> GetPostgresTableSchemaAsync(string instanceId, string databaseName, string tableName)
    {
        var schema = await _postgresService.GetTableSchemaAsync(instanceId, databaseName, tableName);
        return new PostgresTableSchemaDto
        {
            TableName = schema.TableName,
            Columns = schema.Columns.Select(c => new PostgresColumnDto
            {
                Name = c.Name,
                DataType = c.DataType,
                IsNullable = c.IsNullable,
                DefaultValue = c.DefaultValue,
                MaxLength = c.MaxLength,
                IsPrimaryKey = c.IsPrimaryKey
            }).ToList(),
            Indexes = schema.Indexes.Select(i => new PostgresIndexDto
            {
                Name = i.Name,
                Columns = i.Columns,
                IsUnique = i.IsUnique,
                IndexType = i.IndexType
            }).ToList(),
            ForeignKeys = schema.ForeignKeys.Select(f => new PostgresForeignKeyDto
            {
                Name = f.Name,
                Column = f.Column,
                ReferencedTable = f.ReferencedTable,
                ReferencedColumn = f.ReferencedColumn
            }).ToList()
        };
    }

    /// <summary>
    /// maxRows defaults to 100 and is forwarded with the SQL unchanged; TotalRows and Truncated
    /// report what the service counted. Rows is cast to List&lt;Dictionary&lt;string,
    /// object&gt;&gt;, which succeeds only when the service's object is such a list or null, and
    /// otherwise throws InvalidCastException. ExecutionTimeMs truncates toward zero, so 12.9 ms
    /// becomes 12.
    /// </summary>
    public async Task<PostgresQueryResultDto> ExecutePostgresQueryAsync(string instanceId, string databaseName, string sql, int maxRows = 100)
    {
        var result = await _postgresService.QueryAsync(instanceId, databaseName, sql, maxRows);
        return new PostgresQueryResultDto
        {
            Success = result.Success,
            Error = result.Error,
            Columns = result.Columns,
            Rows = (List<Dictionary<string, object>>)result.Rows,
            TotalRows = result.TotalRows,
            Truncated = result.Truncated,
            ExecutionTimeMs = (long)result.ExecutionTime.TotalMilliseconds
        };
    }

    /// <summary>
    /// Returns the string the service produces for the new backup. GetPostgresBackupsAsync lists
    /// backups with a FilePath, which RestorePostgresDatabaseAsync takes as its backupFilePath.
    /// </summary>
    public async Task<string> BackupPostgresDatabaseAsync(string instanceId, string databaseName)
    {
        return await _postgresService.BackupDatabaseAsync(instanceId, databaseName);
    }

    public async Task<List<PostgresBackupDto>> GetPostgresBackupsAsync(string instanceId, string databaseName)
    {
        var backups = await _postgresService.GetBackupsAsync(instanceId, databaseName);
        return backups.Select(b => new PostgresBackupDto
        {
            FileName = b.FileName,
            FilePath = b.FilePath,
            SizeBytes = b.SizeBytes,
            CreatedAt = b.CreatedAt,
            DatabaseName = b.DatabaseName
        }).ToList();
    }

    public Task RestorePostgresDatabaseAsync(string instanceId, string databaseName, string backupFilePath)
    {
        return _postgresService.RestoreDatabaseAsync(instanceId, databaseName, backupFilePath);
    }

    /// <summary>
    /// As with Postgres, the Redis password is included in each mapped instance, together with the
    /// database number, SSL flag and role.
    /// </summary>
    public async Task<List<RedisInstanceDto>> GetRedisInstancesAsync()
    {
        var instances = await _redisService.GetInstancesAsync();
        return instances.Select(i => new RedisInstanceDto
        {
            Id = i.Id,
            Name = i.Name,
            Host = i.Host,
            Port = i.Port,
            Password = i.Password,
            Database = i.Database,
            UseSsl = i.UseSsl,
            IsConnected = i.IsConnected,
            Version = i.Version,
            Role = i.Role,
            LastChecked = i.LastChecked
        }).ToList();
    }

    public async Task<RedisInstanceDto> AddRedisInstanceAsync(string name, string host, int port, string password, int database)
    {
        var instance = await _redisService.AddInstanceAsync(name, host, port, password, database);
        return new RedisInstanceDto
        {
            Id = instance.Id,
            Name = instance.Name,
            Host = instance.Host,
            Port = instance.Port,
            Password = instance.Password,
            Database = instance.Database,
            UseSsl = instance.UseSsl,
            IsConnected = instance.IsConnected,
            Version = instance.Version,
            Role = instance.Role,
            LastChecked = instance.LastChecked
        };
    }

    public Task RemoveRedisInstanceAsync(string instanceId)
    {
        return _redisService.RemoveInstanceAsync(instanceId);
    }

    public async Task<bool> TestRedisConnectionAsync(string instanceId)
    {
        return await _redisService.TestConnectionAsync(instanceId);
    }

    public async Task<RedisServerInfoDto> GetRedisServerInfoAsync(string instanceId)
    {
        var info = await _redisService.GetServerInfoAsync(instanceId);
        return new RedisServerInfoDto
        {
            Version = info.Version,
            Role = info.Role,
            ConnectedClients = info.ConnectedClients,
            UsedMemoryBytes = info.UsedMemoryBytes,
            UsedMemoryPeakBytes = info.UsedMemoryPeakBytes,
            UsedMemoryFormatted = info.UsedMemoryFormatted,
            TotalKeys = info.TotalKeys,
            UptimeSeconds = info.UptimeSeconds,
            UptimeFormatted = info.UptimeFormatted,
            HitRatio = info.HitRatio,
            TotalCommandsProcessed = info.TotalCommandsProcessed
        };
    }

    public async Task<List<RedisDatabaseStatsDto>> GetRedisDatabaseStatsAsync(string instanceId)
    {
        var stats = await _redisService.GetDatabaseStatsAsync(instanceId);
        return stats.Select(s => new RedisDatabaseStatsDto
        {
            Database = s.Database,
            KeyCount = s.KeyCount,
            KeysWithTtl = s.KeysWithTtl
        }).ToList();
    }

    /// <summary>
    /// The scan always starts at cursor 0, so every call returns a first page for the pattern,
    /// sized by pageSize. The returned Cursor and Finished flag are passed back, but no cursor is
    /// accepted as input. TTLs become whole seconds truncated toward zero, so 90.7 s becomes 90,
    /// and a key with no TTL keeps null.
    /// </summary>
    public async Task<RedisKeyPageDto> ScanRedisKeysAsync(string instanceId, int database, string pattern, int pageSize)
    {
        var result = await _redisService.ScanKeysAsync(instanceId, database, pattern, 0, pageSize);
        return new RedisKeyPageDto
        {
            Cursor = result.Cursor,
            Finished = result.Finished,
            Keys = result.Keys.Select(k => new RedisKeyInfoDto
            {
                Key = k.Key,
                Type = k.Type,
                TtlSeconds = k.Ttl == null ? null : (long)k.Ttl.Value.TotalSeconds,
                SizeBytes = k.SizeBytes
            }).ToList()
        };
    }

    /// <summary>
    /// Value, ListValues, HashValues and SetValues are copied as they are. Only the sorted-set
    /// entries are rebuilt as member and score pairs, so SortedSetValues must be non-null even for
    /// keys of other types. The TTL is truncated to whole seconds the same way as in
    /// ScanRedisKeysAsync.
    /// </summary>
    public async Task<RedisKeyDetailsDto> GetRedisKeyDetailsAsync(string instanceId, int database, string key)
    {
        var details = await _redisService.GetKeyDetailsAsync(instanceId, database, key);
        return new RedisKeyDetailsDto
        {
            Key = details.Key,
            Type = details.Type,
            TtlSeconds = details.Ttl == null ? null : (long)details.Ttl.Value.TotalSeconds,
            SizeBytes = details.SizeBytes,
            Value = details.Value,
            ListValues = details.ListValues,
            HashValues = details.HashValues,
            SetValues = details.SetValues,
            SortedSetValues = details.SortedSetValues.Select(s => new SortedSetEntryDtoWeb
            {
                Member = s.Member,
                Score = s.Score
            }).ToList()
        };
    }

    public async Task<bool> DeleteRedisKeyAsync(string instanceId, int database, string key)
    {
        return await _redisService.DeleteKeyAsync(instanceId, database, key);
    }

    /// <summary>
    /// A null ttlSeconds is forwarded as a null TimeSpan. Otherwise the seconds become a TimeSpan,
    /// so 3600 becomes one hour. SetRedisKeyValueAsync below converts its TTL the same way.
    /// </summary>
    public async Task<bool> SetRedisKeyTtlAsync(string instanceId, int database, string key, long? ttlSeconds)
    {
        return await _redisService.SetTtlAsync(instanceId, database, key, ttlSeconds == null ? null : TimeSpan.FromSeconds(ttlSeconds.Value));
    }

    public async Task<bool> SetRedisKeyValueAsync(string instanceId, int database, string key, string value, long? ttlSeconds)
    {
        return await _redisService.SetValueAsync(instanceId, database, key, value, ttlSeconds == null ? null : TimeSpan.FromSeconds(ttlSeconds.Value));
    }

    /// <summary>
    /// The arguments are forwarded unchanged. Result, ResultList and Error are copied as the
    /// service filled them, and the execution time is truncated to whole milliseconds.
    /// </summary>
    public async Task<RedisCommandResultDto> ExecuteRedisCommandAsync(string instanceId, int database, string[] args)
    {
        var result = await _redisService.ExecuteCommandAsync(instanceId, database, args);
        return new RedisCommandResultDto
        {
            Success = result.Success,
            Error = result.Error,
            Result = result.Result,
            ResultList = result.ResultList,
            ExecutionTimeMs = (long)result.ExecutionTime.TotalMilliseconds
        };
    }

    /// <summary>
    /// Reads the status synchronously from the engine and copies it, including the next scheduled
    /// run, the snapshot count, the size and any last error.
    /// </summary>
    public Task<BackupStatusDto> GetBackupStatusAsync()
    {
        var status = _backupEngine.GetStatus();
        return Task.FromResult(new BackupStatusDto
        {
            LastBackupTime = status.LastBackupTime,
            IsHealthy = status.IsHealthy,
            LatestSnapshotId = status.LatestSnapshotId,
            SnapshotCount = status.SnapshotCount,
            TotalSizeBytes = status.TotalSizeBytes,
            LastError = status.LastError,
            IsRunning = status.IsRunning,
            NextBackupTime = status.NextBackupTime
        });
    }

    public async Task TriggerBackupAsync()
    {
        await _backupEngine.TriggerBackupAsync();
    }

    /// <summary>
    /// Type and path are always written. The optional S3 fields and CaCertPath are written only
    /// when non-empty, so an empty field leaves any stored value in place. The schedule defaults to
    /// 02:00 when hour or minute is missing: ScheduleHour null with ScheduleMinute 30 stores 2 and
    /// 30.
    /// </summary>
    public Task SetupBackupAsync(BackupSetupDto config)
    {
        _systemConfigService.SetAsync("Backup:Type", config.Type);
        _systemConfigService.SetAsync("Backup:Path", config.Path);

        if (!string.IsNullOrEmpty(config.S3Endpoint))
            _systemConfigService.SetAsync("Backup:S3Endpoint", config.S3Endpoint);
        if (!string.IsNullOrEmpty(config.S3AccessKey))
            _systemConfigService.SetAsync("Backup:S3AccessKey", config.S3AccessKey);
        if (!string.IsNullOrEmpty(config.S3SecretKey))
            _systemConfigService.SetAsync("Backup:S3SecretKey", config.S3SecretKey);
        if (!string.IsNullOrEmpty(config.S3Region))
            _systemConfigService.SetAsync("Backup:S3Region", config.S3Region);
        // UsePathStyle is written only when true. A false value writes nothing, so an earlier
        // stored "true" remains.
        if (config.UsePathStyle)
            _systemConfigService.SetAsync("Backup:UsePathStyle", "true");
        if (!string.IsNullOrEmpty(config.CaCertPath))
            _systemConfigService.SetAsync("Backup:CaCertPath", config.CaCertPath);

        _systemConfigService.SetAsync("Backup:Schedule:Hour", (config.ScheduleHour ?? 2).ToString());
        _systemConfigService.SetAsync("Backup:Schedule:Minute", (config.ScheduleMinute ?? 0).ToString());

        // Retention counts are written only when given. KeepYearly is not part of setup, so
        // GetBackupConfigAsync reports its default of 1 until UpdateBackupConfigAsync sets it.
        if (config.KeepDaily.HasValue)
            _systemConfigService.SetAsync("Backup:KeepDaily", config.KeepDaily.Value.ToString());
        if (config.KeepWeekly.HasValue)
            _systemConfigService.SetAsync("Backup:KeepWeekly", config.KeepWeekly.Value.ToString());
        if (config.KeepMonthly.HasValue)
            _systemConfigService.SetAsync("Backup:KeepMonthly", config.KeepMonthly.Value.ToString());

        // Enabling comes last, after all settings are written. It sets both the stored
        // Backup:Enabled key and the engine's switch.
        _systemConfigService.SetAsync("Backup:Enabled", "true");
        _backupEngine.SetEnabled(true);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Snapshots come straight from restic rather than from the engine's status. Each keeps its ID,
    /// time, host, tags and path.
    /// </summary>
    public async Task<List<BackupSnapshotDto>> GetBackupSnapshotsAsync()
    {
        var snapshots = await _resticService.GetSnapshotsAsync();
        return snapshots.Select(s => new BackupSnapshotDto
        {
            Id = s.Id,
            Time = s.Time,
            Hostname = s.Hostname,
            Tags = s.Tags,
            Path = string.Join(", ", s.Paths ?? [])
        }).ToList();
    }

    /// <summary>
    /// Builds a restore request from only the snapshot ID and target path and hands it to restic
    /// directly. This differs from ExecuteRestoreJobAsync, which goes through the engine.
    /// </summary>
    public async Task RestoreBackupAsync(string snapshotId, string targetPath)
    {
        var request = new RestoreRequest(snapshotId, targetPath, null);
        await _resticService.RestoreAsync(request, null);
    }

    /// <summary>
    /// A repository check that throws is reported as false. Completing without an exception is the
    /// only success signal.
    /// </summary>
    public async Task<bool> CheckBackupRepositoryAsync()
    {
        try
        {
            await _resticService.CheckRepositoryAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Maps the five keep counts positionally into the retention policy, in the order last, daily,
    /// weekly, monthly, yearly. ForgetAsync then applies that policy.
    /// </summary>
    public async Task ApplyBackupRetentionPolicyAsync(BackupRetentionPolicyDto policy)
    {
        var resticPolicy = new RetentionPolicy(
            policy.KeepLast, policy.KeepDaily, policy.KeepWeekly, policy.KeepMonthly, policy.KeepYearly);
        await _resticService.ForgetAsync(resticPolicy);
    }

    /// <summary>
    /// Reads each setting from ExtraProperties and falls back to a default when its key is absent:
    /// type local, the /data/backups/restic path, a 02:00 schedule, and keep counts of 7 daily, 4
    /// weekly, 6 monthly and 1 yearly. Numbers go through int.Parse, so a stored non-integer throws
    /// FormatException out of this method. UsePathStyle is true only for the exact lowercase
    /// "true". Enabled comes from the engine, not from the Backup:Enabled key.
    /// </summary>
    public Task<BackupConfigResponseDto> GetBackupConfigAsync()
    {
        var config = _systemConfigService.GetConfig();
        var dict = config.ExtraProperties;

        var result = new BackupConfigResponseDto
        {
            Type = dict.TryGetValue("Backup:Type", out var t) ? t : "local",
            Path = dict.TryGetValue("Backup:Path", out var p) ? p : "/data/backups/restic",
            S3Endpoint = dict.TryGetValue("Backup:S3Endpoint", out var e) ? e : null,
            S3AccessKey = dict.TryGetValue("Backup:S3AccessKey", out var a) ? a : null,
            S3SecretKey = dict.TryGetValue("Backup:S3SecretKey", out var s) ? s : null,
            S3Region = dict.TryGetValue("Backup:S3Region", out var r) ? r : null,
            UsePathStyle = dict.TryGetValue("Backup:UsePathStyle", out var u) && u == "true",
            CaCertPath = dict.TryGetValue("Backup:CaCertPath", out var c) ? c : null,
            ScheduleHour = dict.TryGetValue("Backup:Schedule:Hour", out var h) ? int.Parse(h) : 2,
            ScheduleMinute = dict.TryGetValue("Backup:Schedule:Minute", out var m) ? int.Parse(m) : 0,
            KeepDaily = dict.TryGetValue("Backup:KeepDaily", out var kd) ? int.Parse(kd) : 7,
            KeepWeekly = dict.TryGetValue("Backup:KeepWeekly", out var kw) ? int.Parse(kw) : 4,
            KeepMonthly = dict.TryGetValue("Backup:KeepMonthly", out var km) ? int.Parse(km) : 6,
            KeepYearly = dict.TryGetValue("Backup:KeepYearly", out var ky) ? int.Parse(ky) : 1,
            Enabled = _backupEngine.IsEnabled,
        };

        return Task.FromResult(result);
    }

    /// <summary>
    /// Applies a partial update in which null fields leave stored values alone. Type and Path are
    /// skipped when empty, but the S3 fields and CaCertPath are written whenever they are non-null,
    /// so an empty string replaces a stored S3Region with empty text. UsePathStyle writes "true" or
    /// "false" explicitly, unlike SetupBackupAsync.
    /// </summary>
    public Task UpdateBackupConfigAsync(BackupConfigUpdateDto config)
    {
        if (!string.IsNullOrEmpty(config.Type))
            _systemConfigService.SetAsync("Backup:Type", config.Type);
        if (!string.IsNullOrEmpty(config.Path))
            _systemConfigService.SetAsync("Backup:Path", config.Path);
        if (config.S3Endpoint != null)
            _systemConfigService.SetAsync("Backup:S3Endpoint", config.S3Endpoint);
        if (config.S3AccessKey != null)
            _systemConfigService.SetAsync("Backup:S3AccessKey", config.S3AccessKey);
        if (config.S3SecretKey != null)
            _systemConfigService.SetAsync("Backup:S3SecretKey", config.S3SecretKey);
        if (config.S3Region != null)
            _systemConfigService.SetAsync("Backup:S3Region", config.S3Region);
        if (config.UsePathStyle.HasValue)
            _systemConfigService.SetAsync("Backup:UsePathStyle", config.UsePathStyle.Value ? "true" : "false");
        if (config.CaCertPath != null)
            _systemConfigService.SetAsync("Backup:CaCertPath", config.CaCertPath);
        if (config.ScheduleHour.HasValue)
            _systemConfigService.SetAsync("Backup:Schedule:Hour", config.ScheduleHour.Value.ToString());
        if (config.ScheduleMinute.HasValue)
            _systemConfigService.SetAsync("Backup:Schedule:Minute", config.ScheduleMinute.Value.ToString());
        if (config.KeepDaily.HasValue)
            _systemConfigService.SetAsync("Backup:KeepDaily", config.KeepDaily.Value.ToString());
        if (config.KeepWeekly.HasValue)
            _systemConfigService.SetAsync("Backup:KeepWeekly", config.KeepWeekly.Value.ToString());
        if (config.KeepMonthly.HasValue)
            _systemConfigService.SetAsync("Backup:KeepMonthly", config.KeepMonthly.Value.ToString());
        if (config.KeepYearly.HasValue)
            _systemConfigService.SetAsync("Backup:KeepYearly", config.KeepYearly.Value.ToString());
        // Enabled changes only the engine's switch. The Backup:Enabled key that SetupBackupAsync
        // writes is left as it was.
        if (config.Enabled.HasValue)
            _backupEngine.SetEnabled(config.Enabled.Value);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Has the same effect as the Enabled field of UpdateBackupConfigAsync: the engine is switched
    /// and no config key is written.
    /// </summary>
    public Task ToggleBackupAsync(bool enabled)
    {
        _backupEngine.SetEnabled(enabled);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Passes the mode, snapshot, app slug, include paths and target path to the engine's restore
    /// job. The engine's CurrentRestore, read by GetRestoreProgressAsync, and its CancelRestore,
    /// called by CancelRestoreAsync, are the related calls.
    /// </summary>
    public async Task<RestoreResultDto> ExecuteRestoreJobAsync(RestoreJobRequestDto request)
    {
        var backupRequest = new RestoreJobRequest(request.Mode, request.SnapshotId, request.AppSlug, request.IncludePaths, request.TargetPath);
        var result = await _backupEngine.RestoreAsync(backupRequest);
        return new RestoreResultDto
        {
            Success = result.Success,
            Message = result.Message,
            Steps = result.Steps
        };
    }

    /// <summary>
    /// Null means the engine has no current restore to report. Otherwise the step counts and the
    /// names of completed steps are copied, so progress can be shown as, for example, 3 of 7 steps.
    /// </summary>
    public Task<RestoreProgressDto?> GetRestoreProgressAsync()
    {
        var progress = _backupEngine.CurrentRestore;
        if (progress is null)
            return Task.FromResult<RestoreProgressDto?>(null);

        return Task.FromResult<RestoreProgressDto?>(new RestoreProgressDto
        {
            IsRunning = progress.IsRunning,
            CurrentStep = progress.CurrentStep,
            CompletedSteps = progress.CompletedSteps,
            TotalSteps = progress.TotalSteps,
            CompletedStepNames = progress.CompletedStepNames,
            Error = progress.Error
        });
    }

    public Task CancelRestoreAsync()
    {
        _backupEngine.CancelRestore();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns restic's flat list of paths as is. ListSnapshotTreeAsync below is the structured
    /// alternative.
    /// </summary>
    public async Task<List<string>> ListSnapshotFilesAsync(string snapshotId)
    {
        var files = await _resticService.ListFilesAsync(snapshotId);
        return files;
    }

    /// <summary>
    /// Restic's structured listing, optionally limited by pathPrefix, is turned into a tree by
    /// BackupEndpointHelpers.BuildFileTree. Each root node is then converted recursively by
    /// MapTreeNode.
    /// </summary>
    public async Task<List<SnapshotTreeNodeDto>> ListSnapshotTreeAsync(string snapshotId, string? pathPrefix = null)
    {
        var files = await _resticService.ListFilesStructuredAsync(snapshotId, pathPrefix);
        var tree = BackupEndpointHelpers.BuildFileTree(files);
        return tree.Select(MapTreeNode).ToList();
    }

    /// <summary>
    /// Recurses through Children, so the whole subtree under each node is copied. A node with an
    /// empty Children collection ends the recursion, and Children must not be null.
    /// </summary>
    private static SnapshotTreeNodeDto MapTreeNode(MelneVex.Platform.Services.Endpoints.SnapshotTreeNode node)
    {
        return new SnapshotTreeNodeDto
        {
            Name = node.Name,
            Path = node.Path,
            Type = node.Type,
            Size = node.Size,
            ModTime = node.ModTime,
            Children = node.Children.Select(MapTreeNode).ToList()
        };
    }

    /// <summary>
    /// Replication runs only when Backup:Replication:Enabled equals "true" in any letter case and
    /// both endpoint and path are non-empty. Otherwise an InvalidOperationException is thrown
    /// before restic is called. The target string joins endpoint and path, so endpoint host:9000
    /// with path bucket/repo gives "s3:host:9000/bucket/repo".
    /// </summary>
    public async Task TriggerReplicationAsync()
    {
        var config = _systemConfigService.GetConfig();
        var props = config.ExtraProperties;
        if (!props.TryGetValue("Backup:Replication:Enabled", out var repEnabled)
            || !repEnabled.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Off-site replication is not configured");
        }

        var s3Endpoint = props.TryGetValue("Backup:Replication:S3Endpoint", out var e) ? e : null;
        var s3Path = props.TryGetValue("Backup:Replication:Path", out var p) ? p : null;

        if (string.IsNullOrEmpty(s3Endpoint) || string.IsNullOrEmpty(s3Path))
            throw new InvalidOperationException("Replication target not fully configured");

        // The repository type is always s3 here. Credentials, region and CA path are null when
        // their keys are absent, and UsePathStyle needs the exact lowercase "true", unlike the
        // case-insensitive enabled flag.
        var repoConfig = new BackupRepositoryConfig(
            Type: "s3",
            Path: s3Path,
            S3Endpoint: s3Endpoint,
            S3AccessKey: props.TryGetValue("Backup:Replication:S3AccessKey", out var ak) ? ak : null,
            S3SecretKey: props.TryGetValue("Backup:Replication:S3SecretKey", out var sk) ? sk : null,
            S3Region: props.TryGetValue("Backup:Replication:S3Region", out var sr) ? sr : null,
            UsePathStyle: props.TryGetValue("Backup:Replication:UsePathStyle", out var ups) && ups == "true",
            CaCertPath: props.TryGetValue("Backup:Replication:CaCertPath", out var ca) ? ca : null);

        var replTargetRepo = $"s3:{s3Endpoint}/{s3Path}";
        await _resticService.CopyAsync(replTargetRepo, repoConfig);
    }

    /// <summary>
    /// Only checks that an SMTP host and a recipient address are both present and non-empty. No
    /// message is sent by this method, so true means the settings exist, not that delivery works.
    /// </summary>
    public Task<bool> TestNotificationAsync()
    {
        var config = _systemConfigService.GetConfig();
        var props = config.ExtraProperties;

        var smtpHost = props.TryGetValue("Backup:Notifications:SmtpHost", out var sh) ? sh : null;
        var email = props.TryGetValue("Backup:Notifications:ToEmail", out var te) ? te : null;

        return Task.FromResult(!string.IsNullOrEmpty(smtpHost) && !string.IsNullOrEmpty(email));
    }

    /// <summary>
    /// Asks the container service for the container's logs with a fixed count of 200. The result is
    /// returned as the service produced it, null included.
    /// </summary>
    public async Task<string?> GetContainerLogsAsync(string containerName)
    {
        var logs = await _containerService.GetContainerLogsAsync(containerName, 200);
        return logs;
    }
}
