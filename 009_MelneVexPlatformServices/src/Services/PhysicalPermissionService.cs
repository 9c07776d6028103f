/*
 * Keeps an in-memory table of confirmations for destructive operations, keyed by operation id. A
 * caller registers a request, the UI grants it alone or together with all pending ones, and the
 * caller then checks it. Every entry lives at most 30 seconds from its request, after which
 * checks, grants and cleanup remove it. Nothing is persisted, so a process restart drops every
 * pending and granted confirmation.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// K3: Physical confirmation — time-window based.
/// Each destructive operation generates a unique key, user must confirm in UI.
/// Used to replace simple confirmed=true boolean with time-locked verification.
/// </summary>
public class PhysicalPermissionService
{
    private readonly ILogger<PhysicalPermissionService> _logger;
    /// <summary>
    /// Entries are mutable PermissionEntry objects, and the grant methods change their Granted and
    /// GrantedAt fields in place.
    /// </summary>
    private readonly ConcurrentDictionary<string, PermissionEntry> _permissions = new();
    /// <summary>
    /// One window serves both for the age of a request and for the age of a grant.
    /// </summary>
    private readonly TimeSpan _permissionWindow = TimeSpan.FromSeconds(30);

    public PhysicalPermissionService(ILogger<PhysicalPermissionService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Request a permission for a destructive operation.
    /// Returns true if the request was registered.
    /// </summary>
    public bool RequestPermission(string operationId, string description)
    {
        var entry = new PermissionEntry
        {
            OperationId = operationId,
            Description = description,
            RequestedAt = DateTime.UtcNow,
            Granted = false
        };
        // Indexer assignment replaces any earlier entry with the same id, so requesting again
        // resets RequestedAt and clears an earlier grant; the method always returns true.
        _permissions[operationId] = entry;
        _logger.LogInformation("[PhysicalPermission] Permission requested: {OperationId} - {Description}", operationId, description);
        return true;
    }

    /// <summary>
    /// Check if a permission has been granted (within time window).
    /// </summary>
    public PermissionCheckResult CheckPermission(string operationId)
    {
        if (!_permissions.TryGetValue(operationId, out var entry))
        {
            // An unknown id also reports Expired = true, so callers cannot tell a never-requested
            // operation from one that timed out and was removed.
            return new PermissionCheckResult { OperationId = operationId, Granted = false, Expired = true, Description = "" };
        }

        // GrantedAt is never earlier than RequestedAt, so this request-age test bounds the whole
        // lifetime: requested at t=0 and granted at t=20, a check at t=25 returns Granted, and a
        // check at t=31 returns Expired here.
        var elapsed = DateTime.UtcNow - entry.RequestedAt;
        var expired = elapsed > _permissionWindow;

        if (expired)
        {
            _permissions.TryRemove(operationId, out _);
            return new PermissionCheckResult { OperationId = operationId, Granted = false, Expired = true, Description = entry.Description };
        }

        if (entry.Granted)
        {
            var grantedElapsed = DateTime.UtcNow - entry.GrantedAt;
            if (grantedElapsed > _permissionWindow)
            {
                _permissions.TryRemove(operationId, out _);
                return new PermissionCheckResult { OperationId = operationId, Granted = false, Expired = true, Description = entry.Description };
            }
            return new PermissionCheckResult { OperationId = operationId, Granted = true, Expired = false, Description = entry.Description };
        }

        // The request is still inside the window but not yet granted, so the result is neither
        // granted nor expired.
        return new PermissionCheckResult { OperationId = operationId, Granted = false, Expired = false, Description = entry.Description };
    }

    /// <summary>
    /// Grant a pending permission (user confirmed in UI).
    /// </summary>
    public bool GrantPermission(string operationId)
    {
        // Returns false for an unknown id or an expired one (which is also removed); granting a
        // live entry again returns true and moves GrantedAt forward.
        if (!_permissions.TryGetValue(operationId, out var entry))
            return false;

        var elapsed = DateTime.UtcNow - entry.RequestedAt;
        if (elapsed > _permissionWindow)
        {
            _permissions.TryRemove(operationId, out _);
            return false;
        }

        entry.Granted = true;
        entry.GrantedAt = DateTime.UtcNow;
        _logger.LogInformation("[PhysicalPermission] Permission granted: {OperationId}", operationId);
        return true;
    }

    /// <summary>
    /// Grant all non-expired pending permissions (K4).
    /// Called by the frontend confirm button to enable all pending destructive ops.
    /// </summary>
    public void GrantAllPending()
    {
        var now = DateTime.UtcNow;
        // Enumerating a ConcurrentDictionary does not throw while other threads add or remove
        // entries, though it may or may not see those changes.
        foreach (var (key, entry) in _permissions)
        {
            var elapsed = now - entry.RequestedAt;
            // Entries that are already granted are skipped, so their GrantedAt is not refreshed;
            // expired ones are left for the CleanupExpired call that follows.
            if (elapsed <= _permissionWindow && !entry.Granted)
            {
                entry.Granted = true;
                entry.GrantedAt = now;
                _logger.LogInformation("[PhysicalPermission] Permission granted (K4): {Key}", key);
            }
        }
        CleanupExpired();
    }

    /// <summary>
    /// Remove expired permissions.
    /// </summary>
    private void CleanupExpired()
    {
        var now = DateTime.UtcNow;
        foreach (var (key, entry) in _permissions)
        {
            // Age is measured from RequestedAt only, so granted entries older than 30 seconds are
            // removed as well, just as CheckPermission would treat them.
            var elapsed = now - entry.RequestedAt;
            if (elapsed > _permissionWindow)
            {
                _permissions.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// Get all pending permission requests that haven't been granted yet.
    /// Used by the frontend to show pending confirmations.
    /// </summary>
    public List<PermissionEntry> GetPendingPermissions()
    {
        CleanupExpired();
        // Cleanup runs first, so the list holds only requests under 30 seconds old that still
        // await a grant; the list holds references to the live entries.
        return _permissions.Values
            .Where(p => !p.Granted)
            .ToList();
    }
}

/// <summary>
/// Mutable state for one request; GrantedAt stays default(DateTime) until a grant sets it.
/// </summary>
public class PermissionEntry
{
    public string OperationId { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTime RequestedAt { get; set; }
    public bool Granted { get; set; }
    public DateTime GrantedAt { get; set; }
}

/// <summary>
/// Granted and Expired are never both true, and an ungranted pending entry has both set to false.
/// </summary>
public class PermissionCheckResult
{
    public string OperationId { get; set; } = "";
    public bool Granted { get; set; }
    public bool Expired { get; set; }
    public string Description { get; set; } = "";
}
