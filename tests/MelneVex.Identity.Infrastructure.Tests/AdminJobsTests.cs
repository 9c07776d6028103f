/*
 * Identity administration through MediatR on the SQLite identity database: roles with their
 * permissions and assigned users, access groups with members and allowed clients, the department
 * tree, external identity providers, LDAP group mappings, API resources and the system settings.
 */
using MelneVex.Identity.Application.AccessGroups.Commands;
using MelneVex.Identity.Application.AccessGroups.Queries;
using MelneVex.Identity.Application.ApiResources.Commands;
using MelneVex.Identity.Application.ApiResources.Queries;
using MelneVex.Identity.Application.Departments.Commands.CreateDepartment;
using MelneVex.Identity.Application.Departments.Commands.DeleteDepartment;
using MelneVex.Identity.Application.Departments.Commands.UpdateDepartment;
using MelneVex.Identity.Application.Departments.Queries.ListDepartments;
using MelneVex.Identity.Application.IdentityProviders.Commands;
using MelneVex.Identity.Application.IdentityProviders.Queries;
using MelneVex.Identity.Application.Ldap.Commands;
using MelneVex.Identity.Application.Ldap.Queries;
using MelneVex.Identity.Application.Permissions.Commands;
using MelneVex.Identity.Application.Roles.Commands;
using MelneVex.Identity.Application.Roles.Queries.GetRoleById;
using MelneVex.Identity.Application.Roles.Queries.GetRolesWithPermissions;
using MelneVex.Identity.Application.Settings.Commands.UpdateSettings;
using MelneVex.Identity.Application.Settings.Queries.GetSettings;
using MelneVex.Identity.Application.Users.Commands.CreateUser;
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Infrastructure.Tests;

/// <summary>
/// Each test builds its own IdentityTestHost, so every test starts from an empty database and no
/// test depends on another's data or order.
/// </summary>
public class AdminJobsTests
{
    [Fact]
    public async Task Role_gets_its_permissions_and_assigned_users()
    {
        // await using disposes the host at the end of the test, which releases the service
        // provider and removes the temporary folder that holds the database.
        await using var host = await IdentityTestHost.CreateAsync();
        // Both permissions are created first because the role command at the next step refers to
        // them by name.
        await host.SendAsync(new CreatePermissionCommand("reports.read", "Read reports", null, "Reports"));
        await host.SendAsync(new CreatePermissionCommand("reports.write", "Write reports", null, "Reports"));
        var roleId = await host.SendAsync(new CreateRoleCommandWithPermissions("Reporters", "Portal", "Report staff", ["reports.read", "reports.write"]));
        var userA = await UserJobsTests.CreateUserAsync(host, "frank");
        var userB = await UserJobsTests.CreateUserAsync(host, "grace");

        // Both users are assigned in one command, and the role's details must then list exactly
        // those two.
        await host.SendAsync(new AssignUsersToRoleCommand(roleId, [userA, userB]));

        var details = await host.SendAsync(new GetRoleByIdQuery(roleId));
        // The role name and client id are expected back in lower case: "Reporters" becomes
        // "reporters" and "Portal" becomes "portal".
        Assert.Equal("reporters", details.Name);
        Assert.Equal("portal", details.ClientId);
        Assert.Equal(2, details.PermissionCount);
        // Both sides are sorted so the assertion does not depend on the order in which the query
        // returns the assigned users.
        Assert.Equal(new[] { userA, userB }.OrderBy(g => g), details.AssignedUserIds.OrderBy(g => g));

        // This host has only the one role, so Assert.Single both checks that and unwraps it; the
        // two permission ids come from the two names given at creation.
        var withPermissions = Assert.Single(await host.SendAsync(new GetRolesWithPermissionsQuery()));
        Assert.Equal(2, withPermissions.PermissionIds.Count);
    }

    [Fact]
    public async Task Access_group_holds_members_and_allowed_clients_and_is_renamed()
    {
        await using var host = await IdentityTestHost.CreateAsync();
        var group = await host.SendAsync(new CreateAccessGroupCommand("Finance-Apps", "finance"));
        var userId = await UserJobsTests.CreateUserAsync(host, "heidi");

        // Client ids are matched ignoring case: "payroll" is added and then removed as "PAYROLL",
        // which leaves only "Ledger", stored as "ledger".
        await host.SendAsync(new AddClientToAccessGroupCommand(group.Id, "Ledger"));
        await host.SendAsync(new AddClientToAccessGroupCommand(group.Id, "payroll"));
        await host.SendAsync(new RemoveClientFromAccessGroupCommand(group.Id, "PAYROLL"));
        await host.SendAsync(new AssignUserToAccessGroupCommand(userId, group.Id));

        // The query result is nullable, so the test uses the null-forgiving operator once it knows
        // the group exists.
        var details = await host.SendAsync(new GetAccessGroupByIdQuery(group.Id));
        Assert.Equal("finance-apps", details!.Name);
        Assert.Equal(new[] { "ledger" }, details.AllowedClients);
        Assert.Equal(userId, Assert.Single(details.Users).Id);

        // An update renames the group, and the new name is lower-cased just as it was at creation.
        await host.SendAsync(new UpdateAccessGroupCommand(group.Id, "Ledger-Apps", "ledger"));
        Assert.Equal("ledger-apps", (await host.SendAsync(new GetAccessGroupByIdQuery(group.Id)))!.Name);
    }

    [Fact]
    public async Task Departments_form_a_tree_that_refuses_cycles_and_deleting_a_parent()
    {
        await using var host = await IdentityTestHost.CreateAsync();
        // The root has no parent, and each later department names the id returned for its parent.
        var root = await host.SendAsync(new CreateDepartmentCommand("Engineering", null, null));
        var child = await host.SendAsync(new CreateDepartmentCommand("Platform", root, null));
        var grandchild = await host.SendAsync(new CreateDepartmentCommand("Storage", child, "disks"));

        var tree = await host.SendAsync(new ListDepartmentsQuery());
        var storage = tree.Single(d => d.Id == grandchild);
        Assert.Equal(child, storage.ParentId);
        // FullPath joins the names from the root down, each with a leading slash, and Depth counts
        // from 0 at the root: Engineering 0, Platform 1, Storage 2.
        Assert.Equal("/Engineering/Platform/Storage", storage.FullPath);
        Assert.Equal(2, storage.Depth);

        // Giving the root its own grandchild as parent would close the loop root → child →
        // grandchild → root, so the update is refused with code DEPARTMENT_CYCLE.
        var cycle = await Assert.ThrowsAsync<DomainException>(() => host.SendAsync(new UpdateDepartmentCommand(root, "Engineering", grandchild, null)));
        Assert.Equal("DEPARTMENT_CYCLE", cycle.Code);
        // A department that still has a child cannot be deleted, and the refusal carries code
        // DEPARTMENT_HAS_CHILDREN.
        var hasChildren = await Assert.ThrowsAsync<DomainException>(() => host.SendAsync(new DeleteDepartmentCommand(child)));
        Assert.Equal("DEPARTMENT_HAS_CHILDREN", hasChildren.Code);

        // Deleting bottom-up works: the grandchild goes first, which leaves the child with no
        // children, and then only the root is left.
        await host.SendAsync(new DeleteDepartmentCommand(grandchild));
        await host.SendAsync(new DeleteDepartmentCommand(child));
        Assert.Equal(root, Assert.Single(await host.SendAsync(new ListDepartmentsQuery())).Id);
    }

    [Fact]
    public async Task External_identity_provider_is_created_toggled_and_deleted()
    {
        await using var host = await IdentityTestHost.CreateAsync();
        var id = await host.SendAsync(new CreateExternalIdpCommand("corp", "Corp SSO", "OIDC", "https://login.example.test/", "client-1",
            "secret", null, null, true, "example.test"));

        var created = Assert.Single(await host.SendAsync(new GetExternalIdpsQuery()));
        // The authority is expected to be stored without the trailing slash it was given.
        Assert.Equal("https://login.example.test", created.Authority);
        Assert.True(created.IsActive);

        // A deactivated provider stays in the full list but drops out of the active-only query.
        await host.SendAsync(new ToggleExternalIdpCommand(id, false));
        Assert.False(Assert.Single(await host.SendAsync(new GetExternalIdpsQuery())).IsActive);
        Assert.Empty(await host.SendAsync(new GetActiveExternalIdpsQuery()));

        await host.SendAsync(new DeleteExternalIdpCommand(id));
        Assert.Empty(await host.SendAsync(new GetExternalIdpsQuery()));
    }

    [Fact]
    public async Task Ldap_group_mapping_links_a_directory_group_to_a_role()
    {
        await using var host = await IdentityTestHost.CreateAsync();
        var roleId = await host.SendAsync(new CreateRoleCommand("operators", null, null));
        var otherRole = await host.SendAsync(new CreateRoleCommand("auditors", null, null));

        // The mapping query is expected to carry the linked role's name as well as its id.
        var mappingId = await host.SendAsync(new CreateLdapGroupMappingCommand("CN=Ops,OU=Groups,DC=example,DC=test", roleId));
        var mapping = Assert.Single(await host.SendAsync(new GetLdapGroupMappingsQuery()));
        Assert.Equal("operators", mapping.RoleName);

        // The update changes both the directory group string and the role, and the group string
        // comes back exactly as given, with no lower-casing.
        await host.SendAsync(new UpdateLdapGroupMappingCommand(mappingId, "Auditors", otherRole));
        mapping = Assert.Single(await host.SendAsync(new GetLdapGroupMappingsQuery()));
        Assert.Equal(("Auditors", otherRole), (mapping.LdapGroup, mapping.RoleId));

        await host.SendAsync(new DeleteLdapGroupMappingCommand(mappingId));
        Assert.Empty(await host.SendAsync(new GetLdapGroupMappingsQuery()));
    }

    [Fact]
    public async Task Api_resource_names_are_unique_ignoring_case()
    {
        await using var host = await IdentityTestHost.CreateAsync();
        var id = await host.SendAsync(new CreateApiResourceCommand("Orders-API", "Orders", "order service"));
        // Names are compared ignoring case, so "orders-api" clashes with "Orders-API". The refusal
        // is an InvalidOperationException, not a DomainException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.SendAsync(new CreateApiResourceCommand("orders-api", "Again", "")));
        var otherId = await host.SendAsync(new CreateApiResourceCommand("billing", "Billing", ""));
        // The same case-insensitive check applies on update: renaming another resource to
        // "ORDERS-API" is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.SendAsync(new UpdateApiResourceCommand(otherId, "ORDERS-API", "Billing", "")));

        // A resource may be updated to its own name in a different case, and "orders-api" is what
        // is stored from then on.
        await host.SendAsync(new UpdateApiResourceCommand(id, "orders-api", "Orders v2", "order service"));
        Assert.Equal("Orders v2", (await host.SendAsync(new GetApiResourceByIdQuery(id)))!.DisplayName);

        await host.SendAsync(new DeleteApiResourceCommand(otherId));
        // Once "billing" is deleted, one resource remains, and it carries the lower-case name set
        // by the update.
        Assert.Equal("orders-api", Assert.Single(await host.SendAsync(new ListApiResourcesQuery())).Name);
    }

    [Fact]
    public async Task First_settings_save_creates_the_row_whose_password_rules_then_apply()
    {
        await using var host = await IdentityTestHost.CreateAsync();
        // There is no settings row before the first save, so the query returns null.
        Assert.Null(await host.SendAsync(new GetSettingsQuery()));

        // The first save creates the row and the second updates it. The later SiteName wins, and
        // the first argument, 16, comes back as PasswordMinLength.
        await host.SendAsync(new UpdateSettingsCommand(16, 64, false, false, true, false, "!", "Acme SSO", null, null, false, null));
        await host.SendAsync(new UpdateSettingsCommand(16, 64, false, false, true, false, "!", "Acme ID", null, null, false, null));

        var settings = await host.SendAsync(new GetSettingsQuery());
        Assert.Equal(("Acme ID", 16), (settings!.SiteName, settings.PasswordMinLength));
        // "short-pass-1" has 12 characters, fewer than the saved minimum of 16, so creating the
        // user fails with a DomainException.
        await Assert.ThrowsAsync<DomainException>(() => host.SendAsync(new CreateUserCommand("olga@example.test", "olga", "short-pass-1")));
        // "long-enough-pass-1" has 18 characters, which meets the minimum of 16, so the same user
        // is created.
        await host.SendAsync(new CreateUserCommand("olga@example.test", "olga", "long-enough-pass-1"));
    }
}
