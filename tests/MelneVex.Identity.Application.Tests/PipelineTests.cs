/*
 * The application part as Program joins it (AddApplication): every request reaches a handler, and
 * the validation and admin-command behaviours stop a request before its handler runs; a user
 * without the admin policy may still update their own names.
 */
using System.Security.Claims;
using FluentValidation;
using MediatR;
using MelneVex.Identity.Application;
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Users.Commands;
using MelneVex.Identity.Application.Users.Commands.CreateUser;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelneVex.Identity.Application.Tests;

/// <summary>
/// Build wires AddApplication, a UsersManage policy and an HttpContextAccessor whose HttpContext
/// exists only when a user is given, which is how the tests tell an HTTP caller from a call with no
/// request. AuthorizationBehavior is either reached through ISender or constructed directly with a
/// stub next delegate. That delegate returns a known value, so reaching the handler shows up as
/// that value coming back and a refusal shows up as ForbiddenAccessException.
/// </summary>
public class PipelineTests
{
    private static ServiceProvider Build(ClaimsPrincipal? user)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddApplication();
        // The same policy shape Program registers for UsersManage.
        services.AddAuthorization(o => o.AddPolicy("UsersManage", p => p.RequireAssertion(ctx =>
            ctx.User.IsInRole("Admin") || ctx.User.HasClaim("permission", "users.manage"))));
        // When user is null, the accessor's HttpContext stays null, which is the case of no HTTP
        // request.
        var accessor = new HttpContextAccessor();
        if (user is not null)
            accessor.HttpContext = new DefaultHttpContext { User = user };
        services.AddSingleton<IHttpContextAccessor>(accessor);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// This command passes validation, so in the forbidden test only the authorization behaviour
    /// can refuse it.
    /// </summary>
    private static readonly CreateUserCommand ValidCreate = new("ann@example.com", "ann.lee", "Secret#123");

    [Fact]
    public void AddApplication_RegistersAHandlerForEveryRequest_AndTheThreeBehaviours()
    {
        var services = new ServiceCollection();
        services.AddApplication();
        var assembly = typeof(DependencyInjection).Assembly;

        // Collects every request type that has a registered IRequestHandler, taken from the first
        // generic argument of the service type.
        var handled = services
            .Where(d => d.ServiceType.IsGenericType && d.ServiceType.GetGenericTypeDefinition() == typeof(IRequestHandler<,>))
            .Select(d => d.ServiceType.GetGenericArguments()[0])
            .ToHashSet();
        // Only concrete types implementing IRequest<T> are counted; a request implementing just
        // the non-generic IRequest does not match this filter.
        var requests = assembly.GetTypes()
            .Where(t => !t.IsAbstract && !t.IsInterface && t.GetInterfaces().Any(i =>
                i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>)))
            .ToList();

        // The floor of 50 makes sure the scan found the requests, so the following check cannot
        // pass on an empty list.
        Assert.True(requests.Count > 50);
        Assert.Empty(requests.Where(r => !handled.Contains(r)).Select(r => r.Name));

        var behaviours = services.Where(d => d.ServiceType == typeof(IPipelineBehavior<,>))
            .Select(d => d.ImplementationType!.GetGenericTypeDefinition()).ToList();
        // MediatR runs behaviours in registration order, outermost first, so validation refuses a
        // request before logging or authorization run.
        Assert.Equal(new[] { typeof(ValidationBehavior<,>), typeof(LoggingBehavior<,>), typeof(AuthorizationBehavior<,>) }, behaviours);
        Assert.Contains(services, d => d.ServiceType == typeof(IValidator<CreateUserCommand>));
    }

    [Fact]
    public async Task InvalidCommand_IsRefusedByValidation_WithEveryFailure()
    {
        using var sp = Build(null);
        var sender = sp.GetRequiredService<ISender>();

        var ex = await Assert.ThrowsAsync<ValidationException>(() =>
            sender.Send(new CreateUserCommand("not-an-email", "jd", "")));

        Assert.Equal(new[] { "Email", "Password", "Username" },
            ex.Errors.Select(e => e.PropertyName).Distinct().OrderBy(p => p));
    }

    [Fact]
    public async Task AdminCommand_FromACallerWithoutThePolicy_IsForbidden()
    {
        // The identity is authenticated with the type "test" and has only a name, with neither the
        // Admin role nor the users.manage permission.
        var plainUser = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "bob") }, "test"));
        using var sp = Build(plainUser);

        var ex = await Assert.ThrowsAsync<ForbiddenAccessException>(() =>
            sp.GetRequiredService<ISender>().Send(ValidCreate));
        // The exception names the policy that refused the command, here the one the assertion in
        // Build defines.
        Assert.Equal("UsersManage", ex.Policy);
    }

    [Theory]
    [InlineData(true)]   // an admin of the current HTTP request
    [InlineData(false)]  // no HTTP request: a background job or a Blazor circuit
    public async Task AdminCommand_WithThePolicyOrWithoutHttpContext_ReachesTheHandler(bool withAdmin)
    {
        // IsInRole checks ClaimTypes.Role by default, so this single claim satisfies the policy's
        // Admin branch.
        var admin = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Role, "Admin") }, "test"));
        using var sp = Build(withAdmin ? admin : null);
        var behaviour = new AuthorizationBehavior<CreateUserCommand, Guid>(
            sp.GetRequiredService<IHttpContextAccessor>(),
            sp.GetRequiredService<Microsoft.AspNetCore.Authorization.IAuthorizationService>(),
            NullLogger<AuthorizationBehavior<CreateUserCommand, Guid>>.Instance);
        var id = Guid.NewGuid();

        // Getting id back shows the behaviour called next instead of throwing, both for an admin
        // and when there is no HttpContext at all.
        Assert.Equal(id, await behaviour.Handle(ValidCreate, _ => Task.FromResult(id), default));
    }

    [Fact]
    public async Task UpdateUser_OfTheCallersOwnNames_PassesWithoutThePolicy_ButNotForAnotherUserOrWithRoles()
    {
        var id = Guid.NewGuid();
        // The caller carries only a NameIdentifier equal to id, with no role and no permission.
        var plainUser = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, id.ToString()) }, "test"));
        using var sp = Build(plainUser);
        var behaviour = new AuthorizationBehavior<UpdateUserCommand, Unit>(
            sp.GetRequiredService<IHttpContextAccessor>(),
            sp.GetRequiredService<Microsoft.AspNetCore.Authorization.IAuthorizationService>(),
            NullLogger<AuthorizationBehavior<UpdateUserCommand, Unit>>.Instance);
        Task<Unit> Send(UpdateUserCommand command) => behaviour.Handle(command, _ => Task.FromResult(Unit.Value), default);

        // The caller's own id passes without the policy.
        Assert.Equal(Unit.Value, await Send(new UpdateUserCommand(id, "bob", "Bob", "Lee", true, true)));
        // Another user's id is refused.
        await Assert.ThrowsAsync<ForbiddenAccessException>(() => Send(new UpdateUserCommand(Guid.NewGuid(), "ann", "Ann", "Lee", true, true)));
        // The caller's own id is still refused once RoleIds is set, so changing roles needs the
        // policy even for oneself.
        await Assert.ThrowsAsync<ForbiddenAccessException>(() => Send(new UpdateUserCommand(id, "bob", "Bob", "Lee", true, true, RoleIds: [Guid.NewGuid()])));
    }
}
