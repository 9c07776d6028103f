/*
 * Rules of the identity domain (part 010): value-object validation and the User aggregate's
 * lock-out, activation and role rules with the events they raise.
 */
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Permissions;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Tenants;
using MelneVex.Identity.Domain.Users;

namespace MelneVex.Tests;

/// <summary>
/// Tests call the domain types directly, with no host or database involved.
/// </summary>
public class IdentityDomainTests
{
    /// <summary>
    /// Assert.Throws matches DomainException exactly, not a subclass, and the helper returns that
    /// exception's Code for comparison.
    /// </summary>
    private static string CodeOf(Action create) => Assert.Throws<DomainException>(create).Code;

    [Fact]
    public void ValueObjects_RejectInvalidInput_WithTheirOwnCodes()
    {
        Assert.Equal("INVALID_EMAIL_FORMAT", CodeOf(() => Email.Of("not-an-email")));
        Assert.Equal("USERNAME_TOO_SHORT", CodeOf(() => Username.Of("ab")));
        Assert.Equal("INVALID_USERNAME_FORMAT", CodeOf(() => Username.Of("bad name")));
        Assert.Equal("PASSWORD_TOO_SHORT", CodeOf(() => Password.CreateRaw("short")));
        Assert.Equal("PASSWORD_NO_DIGIT", CodeOf(() => Password.CreateRaw("longenoughpassword",
            new PasswordOptions { RequireDigit = true })));
        Assert.Equal("INVALID_ROLE_NAME_FORMAT", CodeOf(() => RoleName.Of("role name")));
        Assert.Equal("INVALID_PERMISSION_CODE_FORMAT", CodeOf(() => PermissionCode.Of("Users.Read")));
        Assert.Equal("INVALID_TENANT_CODE_FORMAT", CodeOf(() => TenantCode.Of("acme.corp")));
        // Non-digits are stripped before the length check, so "+1 (23)" leaves three digits and is
        // too short.
        Assert.Equal("PHONE_NUMBER_TOO_SHORT", CodeOf(() => PhoneNumber.Of("+1 (23)")));
        // "555-010-0200" keeps only its ten digits.
        Assert.Equal("5550100200", PhoneNumber.Of("555-010-0200").Value);
    }

    [Fact]
    public void ValueObjects_NormaliseCase_AndCompareByValue()
    {
        // These values compare equal after case is normalised, so differently cased input yields
        // equal objects.
        Assert.Equal(Email.Of("Admin@Example.COM"), Email.Of("admin@example.com"));
        Assert.Equal(Username.Of("Admin"), Username.Of("admin"));
        Assert.Equal(RoleName.Of("Admins"), RoleName.Of("admins"));
        Assert.NotEqual(TenantCode.Of("acme"), TenantCode.Of("other"));
    }

    /// <summary>
    /// Create raises a UserCreatedDomainEvent, which tests clear before checking later events.
    /// </summary>
    private static User NewUser() =>
        User.Create(Email.Of("jane@example.com"), Username.Of("jane"), Password.CreateRaw("correct horse battery"));

    [Fact]
    public void User_LocksOutAtTheLimit_AndUnlockClearsIt()
    {
        var user = NewUser();
        user.ClearDomainEvents();

        // With a limit of 5, four failures leave the user unlocked and the fifth locks it. Only
        // that fifth failure raises an event.
        for (var i = 0; i < 4; i++) user.RecordFailedLogin(5, TimeSpan.FromMinutes(15));
        Assert.False(user.IsLockedOut());

        user.RecordFailedLogin(5, TimeSpan.FromMinutes(15));
        Assert.True(user.IsLockedOut());
        Assert.IsType<UserLockedOutDomainEvent>(Assert.Single(user.DomainEvents));

        user.Unlock();
        Assert.False(user.IsLockedOut());
        // Unlock resets the failure count to 0 and adds its event last.
        Assert.Equal(0, user.FailedLoginAttempts);
        Assert.IsType<UserUnlockedDomainEvent>(user.DomainEvents[^1]);
    }

    [Fact]
    public void User_ActivationAndRoles_RaiseEventsOnlyOnChange()
    {
        var user = NewUser();
        Assert.IsType<UserCreatedDomainEvent>(Assert.Single(user.DomainEvents));
        user.ClearDomainEvents();

        user.Activate();                       // already active: nothing happens
        Assert.Empty(user.DomainEvents);

        user.Deactivate();
        Assert.False(user.IsActive);
        // A limit of 1 makes this single failure lock the user.
        user.RecordFailedLogin(1, TimeSpan.FromHours(1));
        user.Activate();                       // re-activation also clears the lock-out
        Assert.True(user.IsActive);
        Assert.False(user.IsLockedOut());

        var role = RoleId.New();
        user.ClearDomainEvents();
        user.AssignRole(role);
        user.AssignRole(RoleId.From(role.Value));   // same role by value: no duplicate
        Assert.Single(user.RoleIds);
        Assert.IsType<UserRoleAssignedDomainEvent>(Assert.Single(user.DomainEvents));

        user.RemoveRole(role);
        user.RemoveRole(role);
        Assert.Empty(user.RoleIds);
        // Two events remain: the assignment and the first removal. The repeated assign and remove
        // changed nothing, so they raised none.
        Assert.Equal(2, user.DomainEvents.Count);
    }
}
