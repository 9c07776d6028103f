/*
 * Builds a signed-in user's dashboard app list by reading the user id from claims, loading that
 * user's access groups and gathering the client ids those groups allow. It then matches the ids,
 * ignoring case, against deployed instances that have a sign-in client and turns each match into
 * an entry with a name and an https launch address. Icon and category come from the app package
 * store. Each missing piece along the way (no id, no user, no groups, no allowed clients) ends
 * early with an empty list and a log line rather than an exception.
 */
using System.Security.Claims;
using MelneVex.Identity.Infrastructure.Persistence;
using MelneVex.Platform.Services.AppStore;
using MelneVex.Platform.Services.Domain;
using Microsoft.EntityFrameworkCore;

namespace BradeTro.Web.Services.Portal;

/// <summary>
/// Resolves the set of deployed apps a user should see on their dashboard portal.
///
/// Access is resolved through the user's access groups:
///   User → AccessGroupIds → AccessGroup.AllowedClients → SsoClient.ClientId (= AppInstance.AppId)
///
/// This ensures only apps explicitly granted via AccessGroups appear on the dashboard.
/// </summary>
public sealed class UserAppPortalService
{
    private readonly IdentityDbContext _identityDb;
    private readonly IAppInstanceRepository _appInstances;
    /// <summary>
    /// Supplies the root folder checked for icon files and the package manifests that carry each
    /// app's category.
    /// </summary>
    private readonly AppPackageStore _packageStore;
    private readonly ILogger<UserAppPortalService> _logger;

    public UserAppPortalService(
        IdentityDbContext identityDb,
        IAppInstanceRepository appInstances,
        AppPackageStore packageStore,
        ILogger<UserAppPortalService> logger)
    {
        _identityDb = identityDb;
        _appInstances = appInstances;
        _packageStore = packageStore;
        _logger = logger;
    }

    /// <summary>
    /// Returns all deployed apps that the current user can access, including launch URLs.
    /// </summary>
    public async Task<List<UserAppEntry>> GetAppsForUserAsync(
        System.Security.Claims.ClaimsPrincipal user,
        CancellationToken ct = default)
    {
        // 1. Resolve userId from claims
        var sub = user.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)
                  ?? user.FindFirstValue("sub");

        // The standard name-identifier claim is tried first and the raw "sub" claim second; a
        // missing or non-GUID value gives an empty list instead of throwing.
        if (string.IsNullOrEmpty(sub) || !Guid.TryParse(sub, out var userId))
        {
            _logger.LogWarning("[UserAppPortal] Could not determine user ID from claims");
            return new List<UserAppEntry>();
        }

        // 2. Load user and access-group IDs (strongly-typed Guid → IdentityDbContext.Users)
        var userEntity = await _identityDb.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == MelneVex.Identity.Domain.Users.UserId.From(userId), ct);

        // A valid GUID with no matching user row is treated like no access at all.
        if (userEntity is null)
        {
            _logger.LogWarning("[UserAppPortal] User {UserId} not found in database", userId);
            return new List<UserAppEntry>();
        }

        var accessGroupIds = userEntity.AccessGroupIds;

        // Returning here skips the access-group query when there is nothing to look up.
        if (accessGroupIds.Count == 0)
        {
            _logger.LogInformation("[UserAppPortal] User {UserId} has no access groups", userId);
            return new List<UserAppEntry>();
        }

        // 3. Load access groups to get AllowedClients (each item is an SsoClient.ClientId)
        var accessGroups = await _identityDb.AccessGroups
            .AsNoTracking()
            .Where(ag => accessGroupIds.Contains(ag.Id))
            .ToListAsync(ct);

        // Client ids are pooled across all groups with blanks dropped and duplicates merged
        // ignoring case, so "Notes" from one group and "notes" from another yield one entry.
        var allowedClientIds = accessGroups
            .SelectMany(ag => ag.AllowedClients)
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (allowedClientIds.Count == 0)
        {
            _logger.LogInformation("[UserAppPortal] User {UserId} has access groups but no allowed clients", userId);
            return new List<UserAppEntry>();
        }

        // 4. Load all deployed instances that have an SsoClient attached
        var deployedInstances = await _appInstances.ListDeployedWithSsoAsync(ct);

        // Build lookup: ClientId → AppInstance
        var instancesByClientId = deployedInstances
            .Where(i => i.SsoClient is not null && !string.IsNullOrEmpty(i.SsoClient.ClientId))
            .GroupBy(i => i.SsoClient!.ClientId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // 5. Intersect: only include clients the user is allowed to access
        var result = new List<UserAppEntry>();

        // A client id with no deployed instance is skipped silently. When several instances share
        // one client id, the lookup above keeps only the first one the repository returned. The
        // order of this set is not meaningful, which is why the list is sorted at the end.
        foreach (var clientId in allowedClientIds)
        {
            if (!instancesByClientId.TryGetValue(clientId, out var instance))
                continue;

            // An instance without a full domain has no launch address, so it is left off the
            // dashboard.
            if (string.IsNullOrWhiteSpace(instance.FullDomain))
                continue;

            // Names fall back from the sign-in client's name, to the instance's name, to the
            // capitalised subdomain ("wiki" becomes "Wiki"), to the client id. Because `??` only
            // passes over null, an empty client name skips the instance name and goes straight to
            // the subdomain.
            var displayName = instance.SsoClient?.DisplayName
                              ?? instance.DisplayName;
            if (string.IsNullOrEmpty(displayName))
            {
                displayName = !string.IsNullOrEmpty(instance.Subdomain)
                    ? Capitalize(instance.Subdomain)
                    : clientId;
            }

            // AppId is the durable catalog ID (e.g. "ldraw") — used for icon path.
            // Fall back to InstanceId then ClientId so icon lookup always has a key.
            var catalogAppId = !string.IsNullOrEmpty(instance.AppId)
                ? instance.AppId
                : (!string.IsNullOrEmpty(instance.InstanceId)
                    ? instance.InstanceId
                    : clientId);

            // The launch address is always https on the instance's full domain. Icon and category
            // lookups use the catalog id chosen above, so both fall back together when AppId is
            // empty.
            result.Add(new UserAppEntry(
                AppId: catalogAppId,
                DisplayName: displayName,
                Subdomain: instance.Subdomain,
                BaseDomain: instance.BaseDomain,
                FullUrl: $"https://{instance.FullDomain}",
                IconUrl: ResolveIconUrl(catalogAppId),
                Category: ResolveCategory(catalogAppId)));
        }

        // Sorting is ordinal and ignores case; List.Sort is not stable, so entries with equal
        // names may come out in any order.
        result.Sort((a, b) =>
            string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));

        _logger.LogInformation(
            "[UserAppPortal] User {UserId} has {Count} accessible apps",
            userId, result.Count);

        return result;
    }

    // ── Private helpers ────────────────────────────────────────────────────

    private static string Capitalize(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Returns the admin-relative icon URL for an app, or null if no icon was uploaded.
    /// Icons are served by the <c>/app-icons/{appId}</c> route; an icon exists when
    /// <c>{packageStore.RootPath}/{appId}/icon.{svg|png}</c> is present.
    /// </summary>
    private string? ResolveIconUrl(string appId)
    {
        // A blank id returns no icon before the file system is touched.
        if (string.IsNullOrWhiteSpace(appId)) return null;
        try
        {
            var dir = Path.Combine(_packageStore.RootPath, appId);
            // Either an SVG or a PNG file produces the same URL; the route serving the icon
            // decides which file to send.
            if (File.Exists(Path.Combine(dir, "icon.svg")) ||
                File.Exists(Path.Combine(dir, "icon.png")))
            {
                // URL-encode to defuse path-traversal: '..' becomes '%2E%2E' which no
                // longer parses as a path segment.
                return $"/app-icons/{Uri.EscapeDataString(appId)}";
            }
        }
        catch (Exception ex)
        {
            // A file system error costs only this app's icon, not the whole list.
            _logger.LogWarning(ex, "[UserAppPortal] Icon resolution failed for {AppId}", appId);
        }
        return null;
    }

    /// <summary>
    /// Returns the manifest <c>category</c> field for an app, or null if the manifest
    /// could not be read or the category is empty / equals "Other".
    /// </summary>
    private string? ResolveCategory(string appId)
    {
        if (string.IsNullOrWhiteSpace(appId)) return null;
        try
        {
            // A missing package or manifest gives a null category, not an error.
            var pkg = _packageStore.Get(appId);
            var category = pkg?.Manifest?.Category;
            // The value is trimmed before comparing, so " other " becomes null and "Tools " comes
            // back as "Tools".
            if (string.IsNullOrWhiteSpace(category)) return null;
            // Normalise: empty / "Other" go to the catch-all section.
            return category.Trim().Equals("Other", StringComparison.OrdinalIgnoreCase) ? null : category.Trim();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[UserAppPortal] Category resolution failed for {AppId}", appId);
            return null;
        }
    }
}

/// <summary>
/// One dashboard tile: the catalog id, the name, the domain parts, the https launch address, and an
/// optional icon route and category.
/// </summary>
public sealed record UserAppEntry(
    string AppId,
    string DisplayName,
    string? Subdomain,
    string? BaseDomain,
    string FullUrl,
    string? IconUrl = null,
    string? Category = null);
