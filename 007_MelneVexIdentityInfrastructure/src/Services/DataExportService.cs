/*
 * Builds one PostgreSQL script that copies eight groups of stored identity data, writing one
 * upsert statement per row. ExportToSqlScriptAsync writes a header and then calls the section
 * exporters in a fixed order, each appending to the same StringBuilder, so the order of sections
 * in the script is the order of the calls. Domain entities are loaded through the EF Core context
 * without tracking, while the OpenIddict client and scope tables are read with raw SQL into
 * private records. Every text value passes through EscapeSqlString or SerializeToJson before it is
 * placed between single quotes, and a null becomes the bare keyword NULL.
 */
using System.Text;
using System.Text.Json;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Permissions;
using MelneVex.Identity.Domain.Tenants;
using MelneVex.Identity.Domain.Settings;
using MelneVex.Identity.Domain.ApiResources;
using MelneVex.Identity.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Identity.Infrastructure.Services;

/// <summary>æ¸æ¶æ°æ®åºå çæ°æ®å¯¼åºæå¡å®ç°</summary>
public class DataExportService : IDataExportService
{
    /// <summary>
    /// Every exporter queries through this one context, and nothing in this class writes back to
    /// it.
    /// </summary>
    private readonly IdentityDbContext _context;

    /// <summary>
    /// The context is passed in and kept for the service's lifetime; no query runs until
    /// ExportToSqlScriptAsync is called.
    /// </summary>
    public DataExportService(IdentityDbContext context)
    {
        _context = context;
    }

    /// <summary>å¯¼åºææ°æ®å° SQL èæ¬</summary>
    public async Task<string> ExportToSqlScriptAsync(CancellationToken cancellationToken = default)
    {
        // All sections append into this one builder, which each private exporter receives as an
        // argument, so the finished script exists only once the last section has returned.
        var sb = new StringBuilder();
        // Captured once so the header shows a single timestamp for the whole run, in UTC with
        // whole seconds only.
        var now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

        sb.AppendLine("-- ============================================");
        sb.AppendLine("-- SSO Database Export Script");
        sb.AppendLine($"-- Generated at: {now} UTC");
        sb.AppendLine("-- ============================================");
        sb.AppendLine();
        sb.AppendLine("-- NOTE: This script is generated for backup purposes.");
        sb.AppendLine("-- Some tables (OpenIddict tables) contain sensitive data and should be handled carefully.");
        sb.AppendLine();

        // å¯¼åºåå¼
        sb.AppendLine("-- ============================================");
        // Each section is a three-line banner and a blank line followed by that exporter's output,
        // so even an empty table leaves its banner and a placeholder comment in the script.
        sb.AppendLine("-- SECTION 1: Users");
        sb.AppendLine("-- ============================================");
        sb.AppendLine();
        // The exporters are awaited one after another rather than in parallel, because they share
        // one EF Core context, which can run only one operation at a time.
        await ExportUsersAsync(sb, cancellationToken);

        sb.AppendLine("-- ============================================");
        sb.AppendLine("-- SECTION 2: Roles");
        sb.AppendLine("-- ============================================");
        sb.AppendLine();
        await ExportRolesAsync(sb, cancellationToken);

        sb.AppendLine("-- ============================================");
        sb.AppendLine("-- SECTION 3: Permissions");
        sb.AppendLine("-- ============================================");
        sb.AppendLine();
        await ExportPermissionsAsync(sb, cancellationToken);

        sb.AppendLine("-- ============================================");
        sb.AppendLine("-- SECTION 4: Tenants");
        sb.AppendLine("-- ============================================");
        sb.AppendLine();
        await ExportTenantsAsync(sb, cancellationToken);

        sb.AppendLine("-- ============================================");
        sb.AppendLine("-- SECTION 5: Settings");
        sb.AppendLine("-- ============================================");
        sb.AppendLine();
        await ExportSettingsAsync(sb, cancellationToken);

        sb.AppendLine("-- ============================================");
        sb.AppendLine("-- SECTION 6: API Resources");
        sb.AppendLine("-- ============================================");
        sb.AppendLine();
        await ExportApiResourcesAsync(sb, cancellationToken);

        sb.AppendLine("-- ============================================");
        sb.AppendLine("-- SECTION 7: OpenIddict Applications (OAuth Clients)");
        sb.AppendLine("-- ============================================");
        sb.AppendLine();
        // OAuth clients and scopes are read through raw SQL rather than entity sets, unlike the
        // six sections above.
        await ExportOpenIddictApplicationsAsync(sb, cancellationToken);

        sb.AppendLine("-- ============================================");
        sb.AppendLine("-- SECTION 8: OpenIddict Scopes");
        sb.AppendLine("-- ============================================");
        sb.AppendLine();
        await ExportOpenIddictScopesAsync(sb, cancellationToken);

        sb.AppendLine();
        sb.AppendLine("-- ============================================");
        sb.AppendLine("-- END OF EXPORT SCRIPT");
        sb.AppendLine("-- ============================================");

        // The whole script is returned as one string held in memory; nothing is written to disk
        // here.
        return sb.ToString();
    }

    /// <summary>
    /// Writes one upsert per user, labelled by a SQL comment carrying the email, or a placeholder
    /// comment if the table is empty.
    /// </summary>
    private async Task ExportUsersAsync(StringBuilder sb, CancellationToken cancellationToken)
    {
        // Loads the whole users table in one query; AsNoTracking keeps the loaded entities out of
        // the change tracker.
        var users = await _context.Users.AsNoTracking().ToListAsync(cancellationToken);

        foreach (var user in users)
        {
            sb.AppendLine($"-- User: {user.Email.Value}");

            // Each optional member becomes either the bare NULL keyword or an escaped, quoted
            // literal before the template is filled, so the template itself never has to branch.
            // For example, a null PhoneNumber gives NULL, while a first name of O'Neil gives
            // 'O''Neil'.
            var escapedPhone = user.PhoneNumber == null ? "NULL" : $"'{EscapeSqlString(user.PhoneNumber.Value)}'";
            var escapedFirstName = user.FirstName == null ? "NULL" : $"'{EscapeSqlString(user.FirstName)}'";
            var escapedLastName = user.LastName == null ? "NULL" : $"'{EscapeSqlString(user.LastName)}'";
            var escapedAvatarUrl = user.AvatarUrl == null ? "NULL" : $"'{EscapeSqlString(user.AvatarUrl)}'";
            // Timestamps are written as quoted text in the form yyyy-MM-dd HH:mm:ss with no zone
            // or fractional part, and PostgreSQL parses them from that text on replay.
            var escapedUpdatedAt = user.UpdatedAt == null ? "NULL" : $"'{user.UpdatedAt.Value:yyyy-MM-dd HH:mm:ss}'";
            var escapedLastLoginAt = user.LastLoginAt == null ? "NULL" : $"'{user.LastLoginAt.Value:yyyy-MM-dd HH:mm:ss}'";
            var escapedLockoutEnd = user.LockoutEnd == null ? "NULL" : $"'{user.LockoutEnd.Value:yyyy-MM-dd HH:mm:ss}'";
            // Unlike the hash, which is always quoted, the salt is optional and can become NULL.
            var escapedSalt = user.Password.Salt == null ? "NULL" : $"'{EscapeSqlString(user.Password.Salt)}'";
            
            // The verbatim template begins with a line break, so each statement sits on its own
            // lines below its label comment. On a conflict with an existing id, every column is
            // overwritten except id and created_at, so the original creation time survives a
            // replay. Flags and the failed-attempt count are written unquoted as their .NET text,
            // and the role ids become a quoted JSON array, for example '[]' for a user with no
            // roles.
            sb.AppendLine($@"
INSERT INTO users (
    id, email, username, password_hash, password_salt,
    phone_number, first_name, last_name, avatar_url,
    is_active, email_confirmed, two_factor_enabled,
    created_at, updated_at, last_login_at,
    failed_login_attempts, lockout_end,
    role_ids
) VALUES (
    '{Id(user.Id.Value)}',
    '{EscapeSqlString(user.Email.Value)}',
    '{EscapeSqlString(user.Username.Value)}',
    '{EscapeSqlString(user.Password.Hash)}',
    {escapedSalt},
    {escapedPhone},
    {escapedFirstName},
    {escapedLastName},
    {escapedAvatarUrl},
    {user.IsActive},
    {user.EmailConfirmed},
    {user.TwoFactorEnabled},
    '{user.CreatedAt:yyyy-MM-dd HH:mm:ss}',
    {escapedUpdatedAt},
    {escapedLastLoginAt},
    {user.FailedLoginAttempts},
    {escapedLockoutEnd},
    '{SerializeToJson(user.RoleIds.Select(r => r.Value).ToList())}'
)
ON CONFLICT (id) DO UPDATE SET
    email = EXCLUDED.email,
    username = EXCLUDED.username,
    password_hash = EXCLUDED.password_hash,
    password_salt = EXCLUDED.password_salt,
    phone_number = EXCLUDED.phone_number,
    first_name = EXCLUDED.first_name,
    last_name = EXCLUDED.last_name,
    avatar_url = EXCLUDED.avatar_url,
    is_active = EXCLUDED.is_active,
    email_confirmed = EXCLUDED.email_confirmed,
    two_factor_enabled = EXCLUDED.two_factor_enabled,
    updated_at = EXCLUDED.updated_at,
    last_login_at = EXCLUDED.last_login_at,
    failed_login_attempts = EXCLUDED.failed_login_attempts,
    lockout_end = EXCLUDED.lockout_end,
    role_ids = EXCLUDED.role_ids;
");
            // Adds a blank line after the statement so that consecutive users stay visually apart.
            sb.AppendLine();
        }

        // This check runs after the loop: with an empty list the loop writes nothing, so this
        // comment is the section's only content.
        if (!users.Any())
        {
            sb.AppendLine("-- No users found.");
        }
    }

    /// <summary>
    /// Follows the same pattern as users: the role name labels each statement and the permission
    /// ids are stored as a JSON array.
    /// </summary>
    private async Task ExportRolesAsync(StringBuilder sb, CancellationToken cancellationToken)
    {
        var roles = await _context.Roles.AsNoTracking().ToListAsync(cancellationToken);

        foreach (var role in roles)
        {
            sb.AppendLine($"-- Role: {role.Name.Value}");

            var escapedDescription = role.Description == null ? "NULL" : $"'{EscapeSqlString(role.Description)}'";
            var escapedUpdatedAt = role.UpdatedAt == null ? "NULL" : $"'{role.UpdatedAt.Value:yyyy-MM-dd HH:mm:ss}'";
            
            // A replay updates everything except id and created_at; permission_ids is replaced
            // wholesale by the exported array rather than merged.
            sb.AppendLine($@"
INSERT INTO roles (
    id, name, description, is_system, created_at, updated_at, permission_ids
) VALUES (
    '{Id(role.Id.Value)}',
    '{EscapeSqlString(role.Name.Value)}',
    {escapedDescription},
    {role.IsSystem},
    '{role.CreatedAt:yyyy-MM-dd HH:mm:ss}',
    {escapedUpdatedAt},
    '{SerializeToJson(role.PermissionIds.Select(p => p.Value).ToList())}'
)
ON CONFLICT (id) DO UPDATE SET
    name = EXCLUDED.name,
    description = EXCLUDED.description,
    is_system = EXCLUDED.is_system,
    updated_at = EXCLUDED.updated_at,
    permission_ids = EXCLUDED.permission_ids;
");
            sb.AppendLine();
        }

        if (!roles.Any())
        {
            sb.AppendLine("-- No roles found.");
        }
    }

    /// <summary>
    /// Permissions carry no update timestamp, so their upsert refreshes only code, name,
    /// description, group and the system flag.
    /// </summary>
    private async Task ExportPermissionsAsync(StringBuilder sb, CancellationToken cancellationToken)
    {
        var permissions = await _context.Permissions.AsNoTracking().ToListAsync(cancellationToken);

        foreach (var permission in permissions)
        {
            sb.AppendLine($"-- Permission: {permission.Code.Value}");

            var escapedDescription = permission.Description == null ? "NULL" : $"'{EscapeSqlString(permission.Description)}'";
            // Group is optional and written as NULL when absent, whereas Name goes straight to
            // EscapeSqlString and is always quoted.
            var escapedGroup = permission.Group == null ? "NULL" : $"'{EscapeSqlString(permission.Group)}'";
            
            // Group is a reserved word in SQL, so the column is double-quoted; inside a verbatim
            // string each doubled quote produces one quote character in the script.
            sb.AppendLine($@"
INSERT INTO permissions (
    id, code, name, description, ""group"", is_system, created_at
) VALUES (
    '{Id(permission.Id.Value)}',
    '{EscapeSqlString(permission.Code.Value)}',
    '{EscapeSqlString(permission.Name)}',
    {escapedDescription},
    {escapedGroup},
    {permission.IsSystem},
    '{permission.CreatedAt:yyyy-MM-dd HH:mm:ss}'
)
ON CONFLICT (id) DO UPDATE SET
    code = EXCLUDED.code,
    name = EXCLUDED.name,
    description = EXCLUDED.description,
    ""group"" = EXCLUDED.""group"",
    is_system = EXCLUDED.is_system;
");
            sb.AppendLine();
        }

        if (!permissions.Any())
        {
            sb.AppendLine("-- No permissions found.");
        }
    }

    /// <summary>
    /// Tenants are labelled by code, and the upsert keeps id and created_at while overwriting the
    /// other columns.
    /// </summary>
    private async Task ExportTenantsAsync(StringBuilder sb, CancellationToken cancellationToken)
    {
        var tenants = await _context.Tenants.AsNoTracking().ToListAsync(cancellationToken);

        foreach (var tenant in tenants)
        {
            sb.AppendLine($"-- Tenant: {tenant.Code.Value}");

            var escapedDescription = tenant.Description == null ? "NULL" : $"'{EscapeSqlString(tenant.Description)}'";
            var escapedUpdatedAt = tenant.UpdatedAt == null ? "NULL" : $"'{tenant.UpdatedAt.Value:yyyy-MM-dd HH:mm:ss}'";
            
            sb.AppendLine($@"
INSERT INTO tenants (
    id, code, name, description, is_active, created_at, updated_at
) VALUES (
    '{Id(tenant.Id.Value)}',
    '{EscapeSqlString(tenant.Code.Value)}',
    '{EscapeSqlString(tenant.Name)}',
    {escapedDescription},
    {tenant.IsActive},
    '{tenant.CreatedAt:yyyy-MM-dd HH:mm:ss}',
    {escapedUpdatedAt}
)
ON CONFLICT (id) DO UPDATE SET
    code = EXCLUDED.code,
    name = EXCLUDED.name,
    description = EXCLUDED.description,
    is_active = EXCLUDED.is_active,
    updated_at = EXCLUDED.updated_at;
");
            sb.AppendLine();
        }

        if (!tenants.Any())
        {
            sb.AppendLine("-- No tenants found.");
        }
    }

    /// <summary>
    /// Writes every settings row, labelled by its id because the row has no name or code to show.
    /// </summary>
    private async Task ExportSettingsAsync(StringBuilder sb, CancellationToken cancellationToken)
    {
        var settings = await _context.Settings.AsNoTracking().ToListAsync(cancellationToken);

        foreach (var setting in settings)
        {
            sb.AppendLine($"-- Settings (ID: {setting.Id.Value})");

            var escapedLogo = setting.SiteLogo == null ? "NULL" : $"'{EscapeSqlString(setting.SiteLogo)}'";
            var escapedFooter = setting.SiteFooter == null ? "NULL" : $"'{EscapeSqlString(setting.SiteFooter)}'";
            var escapedUpdatedAt = setting.UpdatedAt == null ? "NULL" : $"'{setting.UpdatedAt.Value:yyyy-MM-dd HH:mm:ss}'";
            
            // The table name is double-quoted so PostgreSQL keeps its capital letter. The password
            // rules are written unquoted as numbers and flags, while the special-character list
            // and the site name are always quoted.
            sb.AppendLine($@"
INSERT INTO ""Settings"" (
    Id, PasswordMinLength, PasswordMaxLength,
    PasswordRequireUppercase, PasswordRequireLowercase,
    PasswordRequireDigit, PasswordRequireSpecialCharacter,
    PasswordSpecialCharacters, SiteName, SiteLogo, SiteFooter,
    CreatedAt, UpdatedAt
) VALUES (
    '{Id(setting.Id.Value)}',
    {setting.PasswordMinLength},
    {setting.PasswordMaxLength},
    {setting.PasswordRequireUppercase},
    {setting.PasswordRequireLowercase},
    {setting.PasswordRequireDigit},
    {setting.PasswordRequireSpecialCharacter},
    '{EscapeSqlString(setting.PasswordSpecialCharacters)}',
    '{EscapeSqlString(setting.SiteName)}',
    {escapedLogo},
    {escapedFooter},
    '{setting.CreatedAt:yyyy-MM-dd HH:mm:ss}',
    {escapedUpdatedAt}
)
ON CONFLICT (Id) DO UPDATE SET
    PasswordMinLength = EXCLUDED.PasswordMinLength,
    PasswordMaxLength = EXCLUDED.PasswordMaxLength,
    PasswordRequireUppercase = EXCLUDED.PasswordRequireUppercase,
    PasswordRequireLowercase = EXCLUDED.PasswordRequireLowercase,
    PasswordRequireDigit = EXCLUDED.PasswordRequireDigit,
    PasswordRequireSpecialCharacter = EXCLUDED.PasswordRequireSpecialCharacter,
    PasswordSpecialCharacters = EXCLUDED.PasswordSpecialCharacters,
    SiteName = EXCLUDED.SiteName,
    SiteLogo = EXCLUDED.SiteLogo,
    SiteFooter = EXCLUDED.SiteFooter,
    UpdatedAt = EXCLUDED.UpdatedAt;
");
            sb.AppendLine();
        }

        if (!settings.Any())
        {
            sb.AppendLine("-- No settings found.");
        }
    }

    /// <summary>
    /// Only name, display name and description are refreshed on conflict, so CreatedAt keeps the
    /// value from the first insert.
    /// </summary>
    private async Task ExportApiResourcesAsync(StringBuilder sb, CancellationToken cancellationToken)
    {
        var apiResources = await _context.ApiResources.AsNoTracking().ToListAsync(cancellationToken);

        foreach (var resource in apiResources)
        {
            // The label uses the name as stored; only the values inside the statement are escaped.
            sb.AppendLine($"-- API Resource: {resource.Name}");

            var escapedDisplayName = resource.DisplayName == null ? "NULL" : $"'{EscapeSqlString(resource.DisplayName)}'";
            var escapedDescription = resource.Description == null ? "NULL" : $"'{EscapeSqlString(resource.Description)}'";
            
            sb.AppendLine($@"
INSERT INTO api_resources (
    Id, Name, DisplayName, Description, CreatedAt
) VALUES (
    '{Id(resource.Id)}',
    '{EscapeSqlString(resource.Name)}',
    {escapedDisplayName},
    {escapedDescription},
    '{resource.CreatedAt:yyyy-MM-dd HH:mm:ss}'
)
ON CONFLICT (Id) DO UPDATE SET
    Name = EXCLUDED.Name,
    DisplayName = EXCLUDED.DisplayName,
    Description = EXCLUDED.Description;
");
            sb.AppendLine();
        }

        if (!apiResources.Any())
        {
            sb.AppendLine("-- No API resources found.");
        }
    }

    /// <summary>
    /// Reads the OAuth client table with a raw SELECT into OpenIddictApplicationRaw, so only the
    /// listed columns are exported and each one is handled as text.
    /// </summary>
    private async Task ExportOpenIddictApplicationsAsync(StringBuilder sb, CancellationToken cancellationToken)
    {
        // 使ç¨å ç SQL æ¥è¯¢ï¼å ä¸ºæ¤æ¶ OpenIddict Application å®ä½å¯è½ä¸å¨ EF Core æ¨¡åä¸­
        var applications = await _context.Database.SqlQueryRaw<OpenIddictApplicationRaw>(
            @"SELECT client_id, client_secret, consent_type, display_name, display_names,
       permissions, post_logout_redirect_uris, properties, redirect_uris,
       requirements, settings, type
FROM openiddict_applications")
            .ToListAsync(cancellationToken);

        // Every column except client_id follows the NULL-or-quoted rule; JSON-bearing columns such
        // as permissions or redirect_uris are escaped as plain strings, not re-serialised.
        foreach (var app in applications)
        {
            sb.AppendLine($"-- OpenIddict Application: {app.client_id}");

            var escapedClientSecret = app.client_secret == null ? "NULL" : $"'{EscapeSqlString(app.client_secret)}'";
            var escapedConsentType = app.consent_type == null ? "NULL" : $"'{EscapeSqlString(app.consent_type)}'";
            var escapedDisplayName = app.display_name == null ? "NULL" : $"'{EscapeSqlString(app.display_name)}'";
            var escapedDisplayNames = app.display_names == null ? "NULL" : $"'{EscapeSqlString(app.display_names)}'";
            var escapedPermissions = app.permissions == null ? "NULL" : $"'{EscapeSqlString(app.permissions)}'";
            var escapedPostLogoutRedirectUris = app.post_logout_redirect_uris == null ? "NULL" : $"'{EscapeSqlString(app.post_logout_redirect_uris)}'";
            var escapedProperties = app.properties == null ? "NULL" : $"'{EscapeSqlString(app.properties)}'";
            var escapedRedirectUris = app.redirect_uris == null ? "NULL" : $"'{EscapeSqlString(app.redirect_uris)}'";
            var escapedRequirements = app.requirements == null ? "NULL" : $"'{EscapeSqlString(app.requirements)}'";
            var escapedSettings = app.settings == null ? "NULL" : $"'{EscapeSqlString(app.settings)}'";
            var escapedType = app.type == null ? "NULL" : $"'{EscapeSqlString(app.type)}'";

            // The insert has no id column and matches existing rows on client_id, so replaying it
            // needs a unique index or constraint on client_id in the target table, as PostgreSQL
            // requires for any ON CONFLICT target. Client secrets are copied exactly as stored.
            sb.AppendLine($@"
INSERT INTO openiddict_applications (
    client_id, client_secret, consent_type, display_name, display_names,
    permissions, post_logout_redirect_uris, properties, redirect_uris,
    requirements, settings, type
) VALUES (
    '{EscapeSqlString(app.client_id)}',
    {escapedClientSecret},
    {escapedConsentType},
    {escapedDisplayName},
    {escapedDisplayNames},
    {escapedPermissions},
    {escapedPostLogoutRedirectUris},
    {escapedProperties},
    {escapedRedirectUris},
    {escapedRequirements},
    {escapedSettings},
    {escapedType}
)
ON CONFLICT (client_id) DO UPDATE SET
    client_secret = EXCLUDED.client_secret,
    consent_type = EXCLUDED.consent_type,
    display_name = EXCLUDED.display_name,
    display_names = EXCLUDED.display_names,
    permissions = EXCLUDED.permissions,
    post_logout_redirect_uris = EXCLUDED.post_logout_redirect_uris,
    properties = EXCLUDED.properties,
    redirect_uris = EXCLUDED.redirect_uris,
    requirements = EXCLUDED.requirements,
    settings = EXCLUDED.settings,
    type = EXCLUDED.type;
");
            sb.AppendLine();
        }

        if (!applications.Any())
        {
            sb.AppendLine("-- No OpenIddict applications found.");
        }
    }

    /// <summary>
    /// Uses the same raw-SQL approach for scopes, which are keyed by name instead of client_id.
    /// </summary>
    private async Task ExportOpenIddictScopesAsync(StringBuilder sb, CancellationToken cancellationToken)
    {
        // ä½¿ç¨åç SQL æ¥è¯¢ï¼å ä¸º OpenIddict Scope å®ä½å¯è½ä¸å¨ EF Core æ¨¡åä¸­
        var scopes = await _context.Database.SqlQueryRaw<OpenIddictScopeRaw>(
            @"SELECT description, display_name, display_names, name, properties, resources
FROM openiddict_scopes")
            .ToListAsync(cancellationToken);

        foreach (var scope in scopes)
        {
            sb.AppendLine($"-- OpenIddict Scope: {scope.name}");

            var escapedDescription = scope.description == null ? "NULL" : $"'{EscapeSqlString(scope.description)}'";
            var escapedDisplayName = scope.display_name == null ? "NULL" : $"'{EscapeSqlString(scope.display_name)}'";
            var escapedDisplayNames = scope.display_names == null ? "NULL" : $"'{EscapeSqlString(scope.display_names)}'";
            var escapedProperties = scope.properties == null ? "NULL" : $"'{EscapeSqlString(scope.properties)}'";
            var escapedResources = scope.resources == null ? "NULL" : $"'{EscapeSqlString(scope.resources)}'";

            // Name is the conflict target and is always quoted, so the upsert needs a unique
            // constraint on openiddict_scopes.name; all other columns are replaced on conflict.
            sb.AppendLine($@"
INSERT INTO openiddict_scopes (
    description, display_name, display_names, name, properties, resources
) VALUES (
    {escapedDescription},
    {escapedDisplayName},
    {escapedDisplayNames},
    '{EscapeSqlString(scope.name)}',
    {escapedProperties},
    {escapedResources}
)
ON CONFLICT (name) DO UPDATE SET
    description = EXCLUDED.description,
    display_name = EXCLUDED.display_name,
    display_names = EXCLUDED.display_names,
    properties = EXCLUDED.properties,
    resources = EXCLUDED.resources;
");
            sb.AppendLine();
        }

        if (!scopes.Any())
        {
            sb.AppendLine("-- No OpenIddict scopes found.");
        }
    }

    /// <summary>
    /// An id as the database holds it: EF Core stores a Guid on SQLite as upper-case text, which
    /// ON CONFLICT (id) must meet exactly; PostgreSQL's uuid reads either case.
    /// </summary>
    private static string Id(Guid id) => id.ToString().ToUpperInvariant();

    /// <summary>
    /// Turns a value into text that can sit inside a single-quoted SQL literal; callers add the
    /// surrounding quotes and handle null themselves.
    /// </summary>
    private static string EscapeSqlString(string? value)
    {
        // Null and empty input both return an empty string, so a required field that is null comes
        // out as '' rather than NULL.
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // Only single quotes are doubled; backslashes, line breaks and tabs are kept as they are,
        // since a plain quoted literal takes them literally. For example, O'Brien becomes
        // O''Brien.
        return value
            .Replace("'", "''");
    }

    /// <summary>
    /// Serialises a value with the System.Text.Json defaults and prepares it for a single-quoted
    /// literal. A list of two ids gives ["id1","id2"], and an empty list gives [].
    /// </summary>
    private static string SerializeToJson<T>(T obj)
    {
        // Doubles backslashes and single quotes, and leaves control characters alone because the
        // JSON output already escapes them.
        return JsonSerializer.Serialize(obj).Replace("\\", "\\\\").Replace("'", "''");
    }

    // Columns may be NULL (a public client has no secret), so the raw records are nullable-oblivious.
#nullable disable
    /// <summary>
    /// The property names match the selected column names so that SqlQueryRaw can map each column
    /// to the property of the same name; renaming either side breaks that mapping.
    /// </summary>
    private record OpenIddictApplicationRaw(
        string client_id,
        string client_secret,
        string consent_type,
        string display_name,
        string display_names,
        string permissions,
        string post_logout_redirect_uris,
        string properties,
        string redirect_uris,
        string requirements,
        string settings,
        string type);

    /// <summary>
    /// The scope query follows the same mapping rule: each property name must match a column in its
    /// SELECT.
    /// </summary>
    private record OpenIddictScopeRaw(
        string description,
        string display_name,
        string display_names,
        string name,
        string properties,
        string resources);
#nullable restore
}
