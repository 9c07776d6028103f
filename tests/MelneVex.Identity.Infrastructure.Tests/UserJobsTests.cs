/*
 * User administration and sign-in through MediatR on the SQLite identity database: create, list
 * with paging, update, external login lookup, deactivate and activate, delete; password login
 * with lock-out after failed tries; refresh of an access token.
 */
using MelneVex.Identity.Application.Authentication.Commands.Login;
using MelneVex.Identity.Application.Authentication.Commands.RefreshToken;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Users.Commands;
using MelneVex.Identity.Application.Users.Commands.BulkCreateUsers;
using MelneVex.Identity.Application.Users.Commands.CreateUser;
using MelneVex.Identity.Application.Users.Queries.GetUserById;
using MelneVex.Identity.Application.Users.Queries.ListUsers;
using MelneVex.Identity.Domain.Users;
using Microsoft.Extensions.DependencyInjection;

namespace MelneVex.Identity.Infrastructure.Tests;

public class UserJobsTests
{
    internal const string Password = "Correct-Horse-42";

    internal static Task<Guid> CreateUserAsync(IdentityTestHost host, string name) =>
        host.SendAsync(new CreateUserCommand($"{name}@example.test", name, Password, "First", name));

    [Fact]
    public async Task Users_are_created_paged_updated_deactivated_activated_and_deleted()
    {
        await using var host = await IdentityTestHost.CreateAsync();
        var ids = new List<Guid>();
        foreach (var name in new[] { "alice", "bob", "carol" })
            ids.Add(await CreateUserAsync(host, name));

        await Assert.ThrowsAsync<ConflictException>(() => CreateUserAsync(host, "alice"));

        var page1 = await host.SendAsync(new ListUsersQuery(Page: 1, PageSize: 2));
        var page2 = await host.SendAsync(new ListUsersQuery(Page: 2, PageSize: 2));
        Assert.Equal(3, page1.TotalCount);
        Assert.Equal(2, page1.Items.Count);
        Assert.Single(page2.Items);
        Assert.Equal(3, page1.Items.Concat(page2.Items).Select(u => u.Id).Distinct().Count());

        await host.SendAsync(new UpdateUserCommand(ids[0], "alice", "Alice", "Liddell", EmailConfirmed: true, IsActive: true,
            Groups: ["readers", "Writers"]));
        var updated = await host.SendAsync(new GetUserByIdQuery(ids[0]));
        Assert.Equal("Liddell", updated!.LastName);
        Assert.Equal(new[] { "readers", "Writers" }, updated.Groups);

        await host.SendAsync(new AddExternalLoginCommand(ids[0], "google", "g-42"));
        var byLogin = await host.InScopeAsync(sp => sp.GetRequiredService<IUserRepository>().GetByExternalLoginAsync("google", "g-42"));
        Assert.Equal(ids[0], byLogin!.Id.Value);
        Assert.Null(await host.InScopeAsync(sp => sp.GetRequiredService<IUserRepository>().GetByExternalLoginAsync("github", "g-42")));

        await host.SendAsync(new DeactivateUserCommand(ids[1]));
        Assert.False((await host.SendAsync(new GetUserByIdQuery(ids[1])))!.IsActive);
        var refused = await host.SendAsync(new LoginCommand("bob", Password));
        Assert.Equal("USER_INACTIVE", refused.ErrorCode);
        await host.SendAsync(new ActivateUserCommand(ids[1]));
        Assert.True((await host.SendAsync(new LoginCommand("bob", Password))).Success);

        await host.SendAsync(new DeleteUserCommand(ids[2]));
        Assert.Null(await host.SendAsync(new GetUserByIdQuery(ids[2])));
        await Assert.ThrowsAsync<NotFoundException>(() => host.SendAsync(new DeleteUserCommand(ids[2])));
        Assert.Equal(2, (await host.SendAsync(new ListUsersQuery())).TotalCount);
    }

    [Fact]
    public async Task Bulk_create_keeps_the_batch_when_two_entries_share_an_email()
    {
        await using var host = await IdentityTestHost.CreateAsync();
        var results = await host.SendAsync(new BulkCreateUsersCommand([new("erin@example.test"), new("ERIN@example.test")]));

        Assert.Equal(new[] { true, false }, results.Select(r => r.Created));
        Assert.Equal(1, (await host.SendAsync(new ListUsersQuery(Page: 1, PageSize: 10))).TotalCount);
    }

    [Fact]
    public async Task Login_by_username_or_email_and_lock_out_after_five_wrong_passwords()
    {
        await using var host = await IdentityTestHost.CreateAsync();
        await CreateUserAsync(host, "dave");

        var byEmail = await host.SendAsync(new LoginCommand("DAVE@example.test", Password));
        Assert.True(byEmail.Success);
        Assert.False(string.IsNullOrEmpty(byEmail.AccessToken));
        Assert.True((await host.SendAsync(new LoginCommand("dave", Password))).Success);

        for (var i = 0; i < 5; i++)
            Assert.Equal("INVALID_CREDENTIALS", (await host.SendAsync(new LoginCommand("dave", "wrong-password-123"))).ErrorCode);

        var locked = await host.SendAsync(new LoginCommand("dave", Password));
        Assert.False(locked.Success);
        Assert.Equal("USER_LOCKED_OUT", locked.ErrorCode);
    }

    [Fact]
    public async Task Access_token_is_refreshed_for_its_user_and_a_foreign_token_is_refused()
    {
        await using var host = await IdentityTestHost.CreateAsync();
        var userId = await CreateUserAsync(host, "erin");
        var login = await host.SendAsync(new LoginCommand("erin", Password));

        var refreshed = await host.SendAsync(new RefreshTokenCommand(login.AccessToken!, "client"));
        Assert.True(refreshed.Success);
        var sub = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken(refreshed.AccessToken).Subject;
        Assert.Equal(userId.ToString(), sub);

        // A token signed with another key (another installation) carries no trusted user id.
        await using var other = await IdentityTestHost.CreateAsync();
        await CreateUserAsync(other, "erin");
        var foreign = await other.SendAsync(new LoginCommand("erin", Password));
        var refused = await host.SendAsync(new RefreshTokenCommand(foreign.AccessToken!, "client"));
        Assert.False(refused.Success);
        Assert.Equal("INVALID_REFRESH_TOKEN", refused.ErrorCode);
    }
}
