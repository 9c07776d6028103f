/*
 * Wraps the secret catalog so that every single read and every full listing also writes a "View"
 * entry to the audit log, carrying the caller's user id and IP address when given.
 */
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Services.Models;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Service for retrieving app-secret records, with every read and index listing
/// recorded in the audit log.
/// </summary>
public class AppSecretsService
{
    private readonly IAppSecretCatalog _catalog;
    private readonly IAuditLogService _auditLog;
    private readonly ILogger<AppSecretsService> _logger;

    public AppSecretsService(
        IAppSecretCatalog catalog,
        IAuditLogService auditLog,
        ILogger<AppSecretsService> logger)
    {
        _catalog = catalog;
        _auditLog = auditLog;
        _logger = logger;
    }

    /// <summary>
    /// Retrieves the secret record for a single provisioned instance.
    /// Returns <c>null</c> if no record exists for <paramref name="instanceId"/>.
    /// Always records an audit entry.
    /// </summary>
    public async Task<AppSecretRecord?> GetAsync(
        string instanceId,
        string? userId = null,
        string? ipAddress = null,
        CancellationToken ct = default)
    {
        // The audit entry comes after the load so its message can name the record's AppId. An
        // exception from LoadAsync propagates before any entry is written, while a null result is
        // still logged as a request for an unknown instance.
        var record = await _catalog.LoadAsync(instanceId, ct);

        await _auditLog.LogAsync(
            "View",
            "AppSecret",
            instanceId,
            record != null
                ? $"Viewed secrets for app '{record.AppId}' (instance={instanceId})"
                : $"Secrets requested for unknown instance '{instanceId}'",
            userId,
            ipAddress);

        return record;
    }

    /// <summary>
    /// Lists all provisioned instance secret records.
    /// Always records an audit entry documenting which userId/IP invoked the listing.
    /// </summary>
    public async Task<List<AppSecretRecord>> ListAsync(
        string? userId = null,
        string? ipAddress = null,
        CancellationToken ct = default)
    {
        var records = await _catalog.ListAsync(ct);

        // The listing is audited against the target "*" with the count of records returned, which
        // leaves out files the catalog skipped.
        await _auditLog.LogAsync(
            "View",
            "AppSecret",
            "*",
            $"Listed all app secret records ({records.Count} total)",
            userId,
            ipAddress);

        return records;
    }
}
