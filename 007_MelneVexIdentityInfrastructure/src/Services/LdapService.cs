/*
 * Authenticates users against an LDAP directory, tests the configured connection, lists directory
 * users and imports them as local users with roles taken from group mappings. Every operation
 * builds its settings from the "Ldap" configuration section through GetLdapConfig, opens a fresh
 * connection, and runs the blocking directory calls inside Task.Run. Authentication first looks up
 * the user's DN with the optional service account, falls back to a DN built from the username,
 * binds as that DN and then reads the entry back. SyncUsersAsync reuses SearchUsersAsync, matches
 * entries to existing users by email, and commits every change with a single save at the end.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Ldap;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Users;
using Microsoft.Extensions.Configuration;
using Novell.Directory.Ldap;

namespace MelneVex.Identity.Infrastructure.Services;

public class LdapService(
    IConfiguration configuration,
    IUserRepository userRepository,
    IUnitOfWork unitOfWork,
    ILdapGroupMappingRepository groupMappingRepository) : ILdapService
{
    /// <summary>
    /// Settings are not cached: each public call re-reads the "Ldap" section through GetLdapConfig.
    /// </summary>
    private readonly IConfiguration _configuration = configuration;
    private readonly IUserRepository _userRepository = userRepository;
    private readonly IUnitOfWork _unitOfWork = unitOfWork;
    private readonly ILdapGroupMappingRepository _groupMappingRepository = groupMappingRepository;

    public bool IsLdapEnabled()
    {
        // Both conditions must hold, so Enabled=true with a missing or empty Host still counts as
        // disabled.
        var section = _configuration.GetSection("Ldap");
        return section.GetValue("Enabled", false) && !string.IsNullOrEmpty(section["Host"]);
    }

    public async Task<LdapAuthenticationResult> AuthenticateAsync(string username, string password, CancellationToken ct = default)
    {
        if (!IsLdapEnabled())
        {
            return LdapAuthenticationResult.Failed("LDAP is not enabled.");
        }

        var config = GetLdapConfig();

        // The cancellation token only stops the delegate from starting; once the directory calls
        // are running they are not interrupted by it.
        return await Task.Run(() =>
        {
            try
            {
                using var connection = new LdapConnection();
                connection.Connect(config.Host, config.Port);

                if (config.UseSsl)
                {
                    connection.StartTls();
                }

                // A search result wins over the constructed DN; for "jdoe" with no match the DN
                // falls back to something like "sAMAccountName=jdoe,OU=Users,DC=corp".
                var userDn = FindUserDn(connection, username, config) ?? ResolveUserDn(username, config);
                // Binding as the user replaces any service-account bind made inside FindUserDn, so
                // the following read runs with the user's own rights.
                connection.Bind(userDn, password);

                if (!connection.Bound)
                {
                    return LdapAuthenticationResult.Failed("Invalid credentials.");
                }

                // The entry is read back under the user's bind; an entry without an email value
                // also lands here, because MapLdapEntry returns null for it.
                var entry = SearchUserByDn(connection, userDn, config);
                if (entry == null)
                {
                    return LdapAuthenticationResult.Failed("User found in LDAP but could not read attributes.");
                }

                return LdapAuthenticationResult.Succeeded(entry);
            }
            catch (LdapException ex)
            {
                // A wrong password usually arrives as an exception rather than as an unbound
                // connection, so it is mapped to the same message as the Bound check above.
                if (ex.ResultCode == LdapException.InvalidCredentials)
                {
                    return LdapAuthenticationResult.Failed("Invalid credentials.");
                }

                return LdapAuthenticationResult.Failed($"LDAP error: {ex.Message}");
            }
            catch (Exception ex)
            {
                return LdapAuthenticationResult.Failed($"Connection error: {ex.Message}");
            }
        }, ct);
    }

    public async Task<LdapConnectionTestResult> TestConnectionAsync(CancellationToken ct = default)
    {
        if (!IsLdapEnabled())
        {
            return LdapConnectionTestResult.Failed("LDAP is not enabled or not configured.");
        }

        var config = GetLdapConfig();

        try
        {
            var userCount = await Task.Run(() =>
            {
                using var connection = new LdapConnection();
                connection.Connect(config.Host, config.Port);

                if (config.UseSsl)
                {
                    connection.StartTls();
                }

                // The service account is used only when both DN and password are set; otherwise
                // the search runs anonymously.
                if (!string.IsNullOrEmpty(config.BindDn) && !string.IsNullOrEmpty(config.BindPassword))
                {
                    connection.Bind(config.BindDn, config.BindPassword);
                    if (!connection.Bound)
                    {
                        // -1 can never be a real count, so the caller reads it as a bind failure
                        // rather than as an empty directory.
                        return -1; // signal bind failure
                    }
                }

                // The wildcard replaces the placeholder, so the default filter becomes
                // "(sAMAccountName=*)" and matches every account that has that attribute.
                var filter = config.UserSearchFilter.Replace("{0}", "*");
                var results = connection.Search(
                    config.SearchBase,
                    LdapConnection.ScopeSub,
                    filter,
                    null,
                    false);

                var count = 0;
                // The count stops at the first entry that throws while being read and reports the
                // entries counted up to that point.
                while (results.HasMore())
                {
                    try
                    {
                        results.Next();
                        count++;
                    }
                    catch (LdapException)
                    {
                        break;
                    }
                }

                return count;
            }, ct);

            if (userCount < 0)
            {
                return LdapConnectionTestResult.Failed("Bind failed with provided credentials.");
            }

            return LdapConnectionTestResult.Succeeded(userCount);
        }
        catch (Exception ex)
        {
            return LdapConnectionTestResult.Failed($"Connection failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike the other public methods, this one does not check IsLdapEnabled; with an empty Host
    /// the connection attempt fails and the catch-all returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<LdapUserEntry>> SearchUsersAsync(string? searchFilter = null, CancellationToken ct = default)
    {
        var config = GetLdapConfig();

        return await Task.Run(() =>
        {
            var entries = new List<LdapUserEntry>();

            try
            {
                using var connection = new LdapConnection();
                connection.Connect(config.Host, config.Port);

                if (config.UseSsl)
                {
                    connection.StartTls();
                }

                if (!string.IsNullOrEmpty(config.BindDn) && !string.IsNullOrEmpty(config.BindPassword))
                {
                    connection.Bind(config.BindDn, config.BindPassword);
                }

                // A caller filter fills the placeholder, so "j*" with the default template yields
                // "(sAMAccountName=j*)"; null or empty lists everyone.
                var filter = string.IsNullOrEmpty(searchFilter)
                    ? config.UserSearchFilter.Replace("{0}", "*")
                    : config.UserSearchFilter.Replace("{0}", searchFilter);

                var results = connection.Search(
                    config.SearchBase,
                    LdapConnection.ScopeSub,
                    filter,
                    null,
                    false);

                while (results.HasMore())
                {
                    try
                    {
                        // Entries without an email value are dropped by MapLdapEntry, so the
                        // returned list can be shorter than the server's result set.
                        var entry = results.Next();
                        var user = MapLdapEntry(entry, config);
                        if (user != null)
                        {
                            entries.Add(user);
                        }
                    }
                    catch (LdapException)
                    {
                        break;
                    }
                }
            }
            catch
            {
                // Connection or search errors yield the entries collected so far
            }

            // Because all failures are swallowed, an empty list can mean either that nothing
            // matched or that the connection failed.
            return entries.AsReadOnly();
        }, ct);
    }

    public async Task<LdapSyncResult> SyncUsersAsync(CancellationToken ct = default)
    {
        if (!IsLdapEnabled())
        {
            // The disabled case is reported as a single failure with no created, updated or
            // skipped counts.
            return new LdapSyncResult { Failed = 1, Errors = ["LDAP is not enabled."] };
        }

        // The search runs without a filter, so every user matched by the configured template is
        // considered.
        var ldapUsers = await SearchUsersAsync(null, ct);
        var errors = new List<string>();

        // Load group mappings to resolve LDAP group names → portal Role IDs at sync time
        var mappings = await _groupMappingRepository.GetAllAsync(ct);
        // The lookup uses the default string comparer, so a group name must match its mapping's
        // LdapGroup exactly, including case; a group mapped to several roles yields all of them.
        var groupRoles = mappings.ToLookup(m => m.LdapGroup, m => m.RoleId);

        var created = 0;
        var updated = 0;
        var skipped = 0;
        var failed = 0;

        foreach (var ldapUser in ldapUsers)
        {
            try
            {
                // Email is the matching key between directory and database, so an entry without
                // one cannot be placed.
                if (string.IsNullOrEmpty(ldapUser.Email))
                {
                    skipped++;
                    continue;
                }

                var existingUser = await _userRepository.GetByEmailAsync(Email.Of(ldapUser.Email), ct);

                if (existingUser != null)
                {
                    // Only users that already came from LDAP are refreshed; a local account with
                    // the same email is counted as skipped and left untouched.
                    if (existingUser.AuthenticationSource == AuthenticationSource.Ldap)
                    {
                        existingUser.UpdateFromLdap(
                            ldapUser.FirstName,
                            ldapUser.LastName,
                            ldapUser.DistinguishedName);

                        _userRepository.Update(existingUser);
                        updated++;
                    }
                    else
                    {
                        // Local account with same email — don't overwrite
                        skipped++;
                    }
                }
                else
                {
                    var username = !string.IsNullOrEmpty(ldapUser.Username)
                        ? ldapUser.Username
                        : ldapUser.Email.Split('@')[0];

                    var user = User.CreateFromLdap(
                        Email.Of(ldapUser.Email),
                        Username.Of(username),
                        ldapUser.FirstName,
                        ldapUser.LastName,
                        ldapUser.DistinguishedName);

                    // Group roles are applied only on this creation path; the update branch above
                    // changes names and DN only.
                    ApplyGroupRoles(user, (ldapUser as LdapDirectoryEntry)?.Groups ?? [], groupRoles);

                    _userRepository.Add(user);
                    created++;
                }
            }
            catch (Exception ex)
            {
                failed++;
                errors.Add($"{ldapUser.Email}: {ex.Message}");
            }
        }

        // Nothing is written unless at least one user was added or updated; an exception from the
        // save is not caught here and leaves the method instead of being counted.
        if (created > 0 || updated > 0)
        {
            await _unitOfWork.SaveChangesAsync(ct);
        }

        return new LdapSyncResult
        {
            Created = created,
            Updated = updated,
            Skipped = skipped,
            Failed = failed,
            Errors = errors.AsReadOnly()
        };
    }

    /// <summary>
    /// Every setting falls back to a default when missing: port 389, no TLS, empty bind credentials
    /// and search base, and the attribute names shown.
    /// </summary>
    private LdapConfig GetLdapConfig()
    {
        var section = _configuration.GetSection("Ldap");
        return new LdapConfig
        {
            Host = section["Host"] ?? "",
            Port = section.GetValue("Port", 389),
            UseSsl = section.GetValue("UseSsl", false),
            BindDn = section["BindDn"] ?? "",
            BindPassword = section["BindPassword"] ?? "",
            SearchBase = section["SearchBase"] ?? "",
            UserSearchFilter = section["UserSearchFilter"] ?? "(sAMAccountName={0})",
            EmailAttribute = section["EmailAttribute"] ?? "mail",
            UsernameAttribute = section["UsernameAttribute"] ?? "sAMAccountName",
            FirstNameAttribute = section["FirstNameAttribute"] ?? "givenName",
            LastNameAttribute = section["LastNameAttribute"] ?? "sn",
            DisplayNameAttribute = section["DisplayNameAttribute"] ?? "displayName",
            PhoneAttribute = section["PhoneAttribute"] ?? "telephoneNumber",
            GroupAttribute = section["GroupAttribute"] ?? "memberOf"
        };
    }

    /// <summary>
    /// Returns null whenever a search cannot give the DN, so the caller falls back to
    /// ResolveUserDn.
    /// </summary>
    private static string? FindUserDn(LdapConnection connection, string username, LdapConfig config)
    {
        // A comma or equals sign means the caller already passed a DN, and without a search base
        // there is nothing to search under.
        if (username.Contains(',') || username.Contains('=') || string.IsNullOrEmpty(config.SearchBase))
        {
            return null;
        }

        try
        {
            // The service-account bind happens on the caller's connection; AuthenticateAsync
            // re-binds as the user right after this returns.
            if (!string.IsNullOrEmpty(config.BindDn) && !string.IsNullOrEmpty(config.BindPassword))
            {
                connection.Bind(config.BindDn, config.BindPassword);
            }

            var results = connection.Search(
                config.SearchBase,
                LdapConnection.ScopeSub,
                config.UserSearchFilter.Replace("{0}", username),
                null,
                false);

            // Only the first match is used; further matches for the same filter are ignored.
            if (results.HasMore())
            {
                return results.Next().Dn;
            }
        }
        catch (LdapException)
        {
            // Fall back to the constructed DN
        }

        return null;
    }

    /// <summary>
    /// A username containing "," or "=" is treated as a full DN and returned unchanged; with no
    /// search base the bare username is handed to Bind as is.
    /// </summary>
    private string ResolveUserDn(string username, LdapConfig config)
    {
        if (username.Contains(',') || username.Contains('='))
        {
            return username;
        }

        if (!string.IsNullOrEmpty(config.SearchBase))
        {
            return $"{config.UsernameAttribute}={username},{config.SearchBase}";
        }

        return username;
    }

    private LdapUserEntry? SearchUserByDn(LdapConnection connection, string dn, LdapConfig config)
    {
        try
        {
            // A base-scope search with a match-all filter reads exactly the one entry named by the
            // DN.
            var results = connection.Search(
                dn,
                LdapConnection.ScopeBase,
                "(objectClass=*)",
                null,
                false);

            if (results.HasMore())
            {
                var entry = results.Next();
                return MapLdapEntry(entry, config);
            }
        }
        catch
        {
            // Could not read user entry
        }

        return null;
    }

    /// <summary>
    /// Returns null when the email attribute is missing or empty, which is how both search paths
    /// drop unusable entries.
    /// </summary>
    private LdapUserEntry? MapLdapEntry(LdapEntry entry, LdapConfig config)
    {
        var email = GetAttribute(entry, config.EmailAttribute);
        if (string.IsNullOrEmpty(email))
        {
            return null;
        }

        var groups = new List<string>();
        try
        {
            // Each value of the group attribute is a group DN and is reduced to its CN; a failure
            // part way through keeps the groups collected so far.
            var memberOf = entry.GetAttribute(config.GroupAttribute);
            if (memberOf != null)
            {
                var values = memberOf.StringValues;
                while (values.MoveNext())
                {
                    var cn = ExtractCn(values.Current);
                    if (!string.IsNullOrEmpty(cn))
                    {
                        groups.Add(cn);
                    }
                }
            }
        }
        catch
        {
            // Group extraction is optional
        }

        // The username falls back to the email's local part, matching the fallback used by
        // SyncUsersAsync.
        return new LdapDirectoryEntry
        {
            DistinguishedName = entry.Dn,
            Username = GetAttribute(entry, config.UsernameAttribute) ?? email.Split('@')[0],
            Email = email,
            FirstName = GetAttribute(entry, config.FirstNameAttribute),
            LastName = GetAttribute(entry, config.LastNameAttribute),
            DisplayName = GetAttribute(entry, config.DisplayNameAttribute),
            PhoneNumber = GetAttribute(entry, config.PhoneAttribute),
            Groups = groups.AsReadOnly()
        };
    }

    /// <summary>
    /// Yields the attribute's string value, or null both when the entry lacks the attribute and
    /// when reading it throws.
    /// </summary>
    private static string? GetAttribute(LdapEntry entry, string attrName)
    {
        try
        {
            var attr = entry.GetAttribute(attrName);
            return attr?.StringValue;
        }
        catch
        {
            return null;
        }
    }

    private static string? ExtractCn(string dn)
    {
        if (string.IsNullOrEmpty(dn))
        {
            return null;
        }

        // The DN is split on commas and the first component starting with "CN=" in any case wins,
        // so "CN=Admins,OU=Groups,DC=corp" gives "Admins"; a DN with no CN component gives null.
        var parts = dn.Split(',');
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed[3..];
            }
        }

        return null;
    }

    /// <summary>
    /// Assigns portal roles to a user based on their AD group memberships.
    /// Only groups that have a registered mapping are resolved; unmapped AD groups are ignored.
    /// </summary>
    private static void ApplyGroupRoles(
        User user,
        IReadOnlyList<string> groups,
        ILookup<string, RoleId> groupRoles)
    {
        foreach (var group in groups)
        {
            if (groupRoles.Contains(group))
            {
                // Each role mapped to a matching group is assigned, so a user in two groups mapped
                // to the same role gets AssignRole called twice for it.
                foreach (var roleId in groupRoles[group])
                {
                    user.AssignRole(roleId);
                }
            }
        }
    }

    /// <summary>
    /// A directory user together with the names of the groups it belongs to, which the sync maps
    /// to roles.
    /// </summary>
    private sealed record LdapDirectoryEntry() : LdapUserEntry(string.Empty, string.Empty, null, null, null, null, null, null, null)
    {
        /// <summary>
        /// Defaults to empty, so entries built without group data assign no roles.
        /// </summary>
        public IReadOnlyList<string> Groups { get; init; } = [];
    }

    /// <summary>
    /// The defaults mirror the fallbacks in GetLdapConfig, which sets every property explicitly
    /// anyway.
    /// </summary>
    private sealed class LdapConfig
    {
        public string Host { get; init; } = "";
        public int Port { get; init; } = 389;
        public bool UseSsl { get; init; }
        public string BindDn { get; init; } = "";
        public string BindPassword { get; init; } = "";
        public string SearchBase { get; init; } = "";
        public string UserSearchFilter { get; init; } = "(sAMAccountName={0})";
        public string EmailAttribute { get; init; } = "mail";
        public string UsernameAttribute { get; init; } = "sAMAccountName";
        public string FirstNameAttribute { get; init; } = "givenName";
        public string LastNameAttribute { get; init; } = "sn";
        public string DisplayNameAttribute { get; init; } = "displayName";
        public string PhoneAttribute { get; init; } = "telephoneNumber";
        public string GroupAttribute { get; init; } = "memberOf";
    }
}
