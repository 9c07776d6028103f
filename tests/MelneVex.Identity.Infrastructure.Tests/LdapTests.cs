/*
 * LDAP jobs against the slapd that MELNEVEX_TEST_LDAP names as host:port (skipped when unset;
 * ldap/start-slapd.sh starts one with the seed entries): connection test, sign-in with a
 * directory password, search, and a user sync that gives mapped groups their roles.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Application.Ldap.Commands;
using MelneVex.Identity.Application.Ldap.Queries;
using MelneVex.Identity.Application.Roles.Commands;
using MelneVex.Identity.Application.Users.Queries.ListUsers;
using Microsoft.Extensions.DependencyInjection;

namespace MelneVex.Identity.Infrastructure.Tests;

public class LdapTests
{
    [Fact]
    public async Task Directory_users_authenticate_are_searched_and_synced_with_mapped_roles()
    {
        // With no server configured the test returns early and counts as passed.
        var server = Environment.GetEnvironmentVariable("MELNEVEX_TEST_LDAP");
        if (string.IsNullOrEmpty(server))
            return;

        // The setting must be host:port. Without a colon, reading index 1 throws
        // IndexOutOfRangeException.
        var (host, port) = (server.Split(':')[0], server.Split(':')[1]);
        // The user filter and the username attribute both use uid, and group membership is read
        // from the seeAlso attribute.
        await using var identity = await IdentityTestHost.CreateAsync(new Dictionary<string, string?>
        {
            ["Ldap:Enabled"] = "true",
            ["Ldap:Host"] = host,
            ["Ldap:Port"] = port,
            ["Ldap:BindDn"] = "cn=admin,dc=example,dc=test",
            ["Ldap:BindPassword"] = "admin-secret",
            ["Ldap:SearchBase"] = "ou=people,dc=example,dc=test",
            ["Ldap:UserSearchFilter"] = "(uid={0})",
            ["Ldap:UsernameAttribute"] = "uid",
            ["Ldap:GroupAttribute"] = "seeAlso",
        });

        var test = await identity.SendAsync(new TestLdapConnectionCommand());
        Assert.True(test.Success, test.ErrorMessage);
        // The connection test reports two users under the search base.
        Assert.Equal(2, test.UserCount);

        var ldap = (Func<IServiceProvider, ILdapService>)(sp => sp.GetRequiredService<ILdapService>());
        var signedIn = await identity.InScopeAsync(sp => ldap(sp).AuthenticateAsync("pat", "pat-secret"));
        Assert.True(signedIn.Success, signedIn.ErrorMessage);
        // Email and first name are read from the directory entry.
        Assert.Equal(("pat@example.test", "Pat"), (signedIn.User!.Email, signedIn.User.FirstName));
        // A wrong password gives the message "Invalid credentials.", and an empty password is also
        // refused.
        Assert.Equal("Invalid credentials.", (await identity.InScopeAsync(sp => ldap(sp).AuthenticateAsync("pat", "wrong"))).ErrorMessage);
        Assert.False((await identity.InScopeAsync(sp => ldap(sp).AuthenticateAsync("pat", ""))).Success);

        // The search term keeps its "*" wildcard, and only quinn's uid matches "qu*".
        var found = await identity.SendAsync(new SearchLdapUsersQuery("qu*"));
        Assert.Equal("quinn", Assert.Single(found).Username);

        // CreateRoleCommand returns the new role's id, and the mapping ties the directory group
        // "Ops" to that role.
        var opsRole = await identity.SendAsync(new CreateRoleCommand("operators", null, null));
        await identity.SendAsync(new CreateLdapGroupMappingCommand("Ops", opsRole));
        var sync = await identity.SendAsync(new SyncLdapUsersCommand());
        // The first sync creates both directory users with no failures.
        Assert.Equal((2, 0), (sync.Created, sync.Failed));

        var users = (await identity.SendAsync(new ListUsersQuery())).Items;
        // Only pat receives the mapped role; quinn ends up with no roles at all.
        Assert.Equal(new[] { "operators" }, users.Single(u => u.Username == "pat").Roles);
        Assert.Empty(users.Single(u => u.Username == "quinn").Roles);
        var again = await identity.SendAsync(new SyncLdapUsersCommand());
        // A second sync creates no one and updates both users already imported.
        Assert.Equal((0, 2), (again.Created, again.Updated));
    }

    [Fact]
    public async Task Directory_users_sign_in_by_an_attribute_that_is_not_in_their_dn()
    {
        var server = Environment.GetEnvironmentVariable("MELNEVEX_TEST_LDAP");
        if (string.IsNullOrEmpty(server))
            return;

        // Here the filter and the username attribute use mail, so the sign-in name is an email
        // rather than a value taken from the entry's DN.
        await using var identity = await IdentityTestHost.CreateAsync(new Dictionary<string, string?>
        {
            ["Ldap:Enabled"] = "true",
            ["Ldap:Host"] = server.Split(':')[0],
            ["Ldap:Port"] = server.Split(':')[1],
            ["Ldap:BindDn"] = "cn=admin,dc=example,dc=test",
            ["Ldap:BindPassword"] = "admin-secret",
            ["Ldap:SearchBase"] = "ou=people,dc=example,dc=test",
            ["Ldap:UserSearchFilter"] = "(mail={0})",
            ["Ldap:UsernameAttribute"] = "mail",
        });

        var signedIn = await identity.InScopeAsync(sp => sp.GetRequiredService<ILdapService>().AuthenticateAsync("pat@example.test", "pat-secret"));
        Assert.True(signedIn.Success, signedIn.ErrorMessage);
    }
}
