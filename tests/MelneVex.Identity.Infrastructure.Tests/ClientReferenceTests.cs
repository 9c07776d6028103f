/*
 * OpenIddict clients stored in the identity database: deleting one sends the client-deleted
 * domain event through MediatR, whose handlers drop the client from access groups and delete the
 * roles scoped to it; the reconciliation sweep removes references to clients that no longer exist.
 */
using MelneVex.Identity.Application.AccessGroups.Commands;
using MelneVex.Identity.Application.AccessGroups.Queries;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Application.Roles.Commands;
using MelneVex.Identity.Application.Roles.Queries.ListRoles;
using MelneVex.Identity.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.EntityFrameworkCore.Models;

namespace MelneVex.Identity.Infrastructure.Tests;

/// <summary>
/// The test drives an IdentityTestHost, running each step either in its own DI scope through
/// InScopeAsync or through the mediator with SendAsync. It stores two applications but references
/// three client ids, one of which, "ghost", has no application. The delete checks the cascade for
/// "ledger", and the later sweep checks cleanup of "ghost", which no delete ever touches.
/// </summary>
public class ClientReferenceTests
{
    [Fact]
    public async Task Deleting_a_client_cascades_and_reconciliation_sweeps_stale_references()
    {
        await using var host = await IdentityTestHost.CreateAsync();
        await host.InScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<IdentityDbContext>();
            db.Set<OpenIddictEntityFrameworkCoreApplication>().AddRange(
                new OpenIddictEntityFrameworkCoreApplication { ClientId = "ledger", DisplayName = "Ledger" },
                new OpenIddictEntityFrameworkCoreApplication { ClientId = "wiki", DisplayName = "Wiki" });
            return await db.SaveChangesAsync();
        });
        var group = await host.SendAsync(new CreateAccessGroupCommand("staff"));
        foreach (var client in new[] { "ledger", "wiki", "ghost" })
            await host.SendAsync(new AddClientToAccessGroupCommand(group.Id, client));
        // This role's client is written "Ledger", yet the cascade from the delete still removes
        // it.
        await host.SendAsync(new CreateRoleCommand("ledger-admin", "Ledger", null));
        await host.SendAsync(new CreateRoleCommand("ghost-user", "ghost", null));
        await host.SendAsync(new CreateRoleCommand("wiki-editor", "wiki", null));

        // Deleting "LEDGER" in upper case removes the "ledger" client, so the client lookup and
        // the cascade handlers match without regard to case.
        var deleted = await host.InScopeAsync(sp => sp.GetRequiredService<IOpenIddictClientManagementService>().DeleteClientAsync("LEDGER"));
        Assert.True(deleted);
        // A second delete of the same client returns false because it no longer exists.
        Assert.False(await host.InScopeAsync(sp => sp.GetRequiredService<IOpenIddictClientManagementService>().DeleteClientAsync("ledger")));

        // Only "ledger" was removed from the group, so "ghost" remains until the sweep.
        Assert.Equal(new[] { "ghost", "wiki" }, (await host.SendAsync(new GetAccessGroupByIdQuery(group.Id)))!.AllowedClients.OrderBy(c => c));
        Assert.Equal(new[] { "ghost-user", "wiki-editor" }, (await host.SendAsync(new ListRolesQuery())).Select(r => r.Name).OrderBy(n => n));

        var sweep = await host.InScopeAsync(sp => sp.GetRequiredService<IReferenceReconciliationService>().ReconcileAsync());
        Assert.Equal(new[] { "ghost" }, sweep.OrphanedClientIds);
        // The sweep removes one group entry and one role, both for "ghost"; "wiki" still has an
        // application and is kept.
        Assert.Equal((1, 1), (sweep.AccessGroupEntriesRemoved, sweep.RolesDeleted));
        Assert.Equal(new[] { "wiki" }, (await host.SendAsync(new GetAccessGroupByIdQuery(group.Id)))!.AllowedClients);
        Assert.Equal("wiki-editor", Assert.Single(await host.SendAsync(new ListRolesQuery())).Name);
    }
}
