/*
 * Models one account as an aggregate that owns its credentials, profile, role and access-group
 * references, claims, external logins, two-factor state, one-time tokens and lockout counters.
 * Instances come from Create or CreateFromLdap, and each raises a creation event. Later changes go
 * through methods that mostly stamp UpdatedAt and raise events for role, email, password,
 * activation, lockout and deletion changes. Department and group names live in the claim list
 * under the types "department" and "group". Password reset and email verification follow a
 * generate-then-verify order in which a successful verify consumes the token.
 */
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.AccessGroups;

namespace MelneVex.Identity.Domain.Users;

/// <summary>
/// User claim value object
/// </summary>
public sealed record UserClaim(string ClaimType, string ClaimValue)
{
    /// <summary>
    /// Set when the record is made. Record equality includes it, but AddClaim and RemoveClaim match
    /// claims by type and value only.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// User aggregate root
/// </summary>
public class User : AggregateRoot<UserId>
{
    /// <summary>
    /// These backing lists are exposed only through read-only views, so outside code changes them
    /// only through this class's methods.
    /// </summary>
    private readonly List<RoleId> _roleIds = new();
    private readonly List<AccessGroupId> _accessGroupIds = new();
    private readonly List<UserClaim> _claims = new();
    private readonly List<UserLogin> _logins = new();
    private readonly List<string> _recoveryCodes = new();

    /// <summary>
    /// Set by the constructor; default! only satisfies nullable checks for the parameterless
    /// constructor, which leaves these unset.
    /// </summary>
    public Email Email { get; private set; } = default!;
    public Username Username { get; private set; } = default!;
    public Password Password { get; private set; } = default!;
    public PhoneNumber? PhoneNumber { get; private set; }
    public string? FirstName { get; private set; }
    public string? LastName { get; private set; }
    public string? AvatarUrl { get; private set; }
    public bool IsActive { get; private set; }
    public bool EmailConfirmed { get; private set; }
    public bool TwoFactorEnabled { get; private set; }
    public string? AuthenticatorKey { get; private set; }
    public AuthenticationSource AuthenticationSource { get; private set; }
    public string? LdapDistinguishedName { get; private set; }
    public IReadOnlyList<string> RecoveryCodes => _recoveryCodes.AsReadOnly();
    public string? PasswordResetToken { get; private set; }
    public DateTimeOffset? PasswordResetTokenExpiry { get; private set; }
    public string? EmailVerificationToken { get; private set; }
    public DateTimeOffset? EmailVerificationTokenExpiry { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset? UpdatedAt { get; private set; }
    public DateTimeOffset? LastLoginAt { get; private set; }
    public int FailedLoginAttempts { get; private set; }
    public DateTimeOffset? LockoutEnd { get; private set; }
    public IReadOnlyList<RoleId> RoleIds => _roleIds.AsReadOnly();
    public IReadOnlyList<AccessGroupId> AccessGroupIds => _accessGroupIds.AsReadOnly();
    public IReadOnlyList<UserClaim> Claims => _claims.AsReadOnly();
    public IReadOnlyList<UserLogin> Logins => _logins.AsReadOnly();
    public MelneVex.Identity.Domain.Departments.DepartmentId? DepartmentId { get; private set; }

    private User() { }

    /// <summary>
    /// Fixes the starting state every new account shares: active, unconfirmed email, no two-factor,
    /// local source and CreatedAt set to now. CreateFromLdap overrides the source and confirmation
    /// afterwards.
    /// </summary>
    private User(
        UserId id,
        Email email,
        Username username,
        Password password,
        PhoneNumber? phoneNumber = null,
        string? firstName = null,
        string? lastName = null
    ) : base(id)
    {
        Email = email;
        Username = username;
        Password = password;
        PhoneNumber = phoneNumber;
        FirstName = firstName;
        LastName = lastName;
        IsActive = true;
        EmailConfirmed = false;
        TwoFactorEnabled = false;
        AuthenticationSource = AuthenticationSource.Local;
        CreatedAt = DateTimeOffset.UtcNow;
    }

    public static User Create(
        Email email,
        Username username,
        Password password,
        PhoneNumber? phoneNumber = null,
        string? firstName = null,
        string? lastName = null)
    {
        var user = new User(UserId.New(), email, username, password, phoneNumber, firstName, lastName);
        // Raised after construction so the event carries the newly generated Id.
        user.RaiseDomainEvent(new UserCreatedDomainEvent(user.Id, email));
        return user;
    }

    /// <summary>
    /// Creates a user from LDAP authentication
    /// </summary>
    public static User CreateFromLdap(
        Email email,
        Username username,
        string? firstName = null,
        string? lastName = null,
        string? distinguishedName = null)
    {
        // An exact empty hash is accepted only through FromHash, so LDAP accounts store no local
        // password hash. The object initializer runs after the constructor and replaces its Local
        // source and unconfirmed email.
        var user = new User(UserId.New(), email, username, Password.FromHash(string.Empty), null, firstName, lastName)
        {
            AuthenticationSource = AuthenticationSource.Ldap,
            LdapDistinguishedName = distinguishedName,
            EmailConfirmed = true // LDAP users are considered verified
        };
        user.RaiseDomainEvent(new UserCreatedFromLdapDomainEvent(user.Id, email));
        return user;
    }

    /// <summary>
    /// Overwrites all three fields, so passing null clears a value, and no event is raised.
    /// </summary>
    public void UpdateProfile(string? firstName, string? lastName, string? avatarUrl)
    {
        FirstName = firstName;
        LastName = lastName;
        AvatarUrl = avatarUrl;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Updates user profile from LDAP directory
    /// </summary>
    public void UpdateFromLdap(string? firstName, string? lastName, string? distinguishedName)
    {
        FirstName = firstName;
        LastName = lastName;
        LdapDistinguishedName = distinguishedName;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Unconfirms the account and drops any pending verification token, so a token issued for the
    /// old address can no longer be verified. The event carries both the old and new addresses.
    /// </summary>
    public void ChangeEmail(Email newEmail)
    {
        var oldEmail = Email;
        Email = newEmail;
        EmailConfirmed = false;
        EmailVerificationToken = null;
        EmailVerificationTokenExpiry = null;
        UpdatedAt = DateTimeOffset.UtcNow;
        RaiseDomainEvent(new UserEmailChangedDomainEvent(Id, oldEmail, newEmail));
    }

    public void ConfirmEmail()
    {
        EmailConfirmed = true;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    public void ChangePassword(Password newPassword)
    {
        Password = newPassword;
        UpdatedAt = DateTimeOffset.UtcNow;
        RaiseDomainEvent(new UserPasswordChangedDomainEvent(Id));
    }

    /// <summary>
    /// A duplicate is ignored without touching UpdatedAt or raising an event; the check uses RoleId
    /// equality.
    /// </summary>
    public void AssignRole(RoleId roleId)
    {
        if (_roleIds.Contains(roleId))
            return;

        _roleIds.Add(roleId);
        UpdatedAt = DateTimeOffset.UtcNow;
        RaiseDomainEvent(new UserRoleAssignedDomainEvent(Id, roleId));
    }

    /// <summary>
    /// The event is raised only when the role was present and removed.
    /// </summary>
    public void RemoveRole(RoleId roleId)
    {
        if (_roleIds.Remove(roleId))
        {
            UpdatedAt = DateTimeOffset.UtcNow;
            RaiseDomainEvent(new UserRoleRemovedDomainEvent(Id, roleId));
        }
    }

    /// <summary>
    /// Follows the same no-duplicate rule as roles, but access-group changes raise no event.
    /// </summary>
    public void AssignToAccessGroup(AccessGroupId accessGroupId)
    {
        if (_accessGroupIds.Contains(accessGroupId))
            return;

        _accessGroupIds.Add(accessGroupId);
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    public void RemoveFromAccessGroup(AccessGroupId accessGroupId)
    {
        if (_accessGroupIds.Remove(accessGroupId))
        {
            UpdatedAt = DateTimeOffset.UtcNow;
        }
    }

    #region Claims

    /// <summary>
    /// Adds a claim to the user
    /// </summary>
    public void AddClaim(string claimType, string claimValue)
    {
        // Matching is case-sensitive on both parts, so ("group", "Dev") and ("group", "dev") can
        // both be added here even though SetGroups would merge them.
        if (_claims.Any(c => c.ClaimType == claimType && c.ClaimValue == claimValue))
            return;

        _claims.Add(new UserClaim(claimType, claimValue));
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Removes a claim from the user
    /// </summary>
    public void RemoveClaim(string claimType, string claimValue)
    {
        var claim = _claims.FirstOrDefault(c => c.ClaimType == claimType && c.ClaimValue == claimValue);
        if (claim is not null)
        {
            _claims.Remove(claim);
            UpdatedAt = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Gets the user's department
    /// </summary>
    public string? Department => _claims.FirstOrDefault(c => c.ClaimType == "department")?.ClaimValue;

    /// <summary>
    /// Gets the user's groups
    /// </summary>
    public IReadOnlyList<string> Groups => _claims
        .Where(c => c.ClaimType == "group")
        .Select(c => c.ClaimValue)
        .ToList()
        .AsReadOnly();

    /// <summary>
    /// Sets the department
    /// </summary>
    public void SetDepartment(string? department)
    {
        // Blank input clears the department: "  Sales " is stored as "Sales", while "" or null
        // only removes the old claim.
        var d = string.IsNullOrWhiteSpace(department) ? null : department.Trim();
        var existing = _claims.FirstOrDefault(c => c.ClaimType == "department");
        if (existing is not null)
            _claims.Remove(existing);

        if (d is not null)
            _claims.Add(new UserClaim("department", d));

        UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Sets the department entity reference
    /// </summary>
    public void SetDepartmentId(MelneVex.Identity.Domain.Departments.DepartmentId departmentId)
    {
        DepartmentId = departmentId;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Sets the groups
    /// </summary>
    public void SetGroups(IEnumerable<string> groups)
    {
        // Null input counts as empty. Entries are trimmed, blanks dropped, and duplicates merged
        // ignoring case with the first spelling kept, so ["Dev", " dev ", null, "Ops"] becomes
        // "Dev", "Ops".
        var distinct = (groups ?? Enumerable.Empty<string>())
            .Select(g => g?.Trim() ?? "")
            .Where(g => g.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // All existing group claims are replaced, including ones added through AddClaim, so
        // passing an empty list clears every group.
        _claims.RemoveAll(c => c.ClaimType == "group");
        foreach (var g in distinct)
            _claims.Add(new UserClaim("group", g));

        UpdatedAt = DateTimeOffset.UtcNow;
    }

    #endregion

    /// <summary>
    /// Reactivation clears any lockout but leaves FailedLoginAttempts as it was. Calling this on an
    /// account that is already active does nothing and raises no event.
    /// </summary>
    public void Activate()
    {
        if (IsActive)
            return;

        IsActive = true;
        LockoutEnd = null; // clear any lockout when re-activating
        UpdatedAt = DateTimeOffset.UtcNow;
        RaiseDomainEvent(new UserActivatedDomainEvent(Id));
    }

    public void Deactivate()
    {
        if (!IsActive)
            return;

        IsActive = false;
        UpdatedAt = DateTimeOffset.UtcNow;
        RaiseDomainEvent(new UserDeactivatedDomainEvent(Id));
    }

    /// <summary>
    /// Changes no state here; it only raises the event with the current email and username.
    /// </summary>
    public void Delete()
    {
        RaiseDomainEvent(new UserDeletedDomainEvent(Id, Email, Username.Value));
    }

    #region Two-Factor Authentication

    /// <summary>
    /// Replaces any earlier recovery codes with the given list and stores the key; a null key
    /// throws ArgumentNullException.
    /// </summary>
    public void EnableTwoFactor(string authenticatorKey, List<string> recoveryCodes)
    {
        TwoFactorEnabled = true;
        AuthenticatorKey = authenticatorKey ?? throw new ArgumentNullException(nameof(authenticatorKey));
        _recoveryCodes.Clear();
        _recoveryCodes.AddRange(recoveryCodes);
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    public void DisableTwoFactor()
    {
        TwoFactorEnabled = false;
        AuthenticatorKey = null;
        _recoveryCodes.Clear();
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Changes only the key; TwoFactorEnabled, the recovery codes and UpdatedAt stay as they are.
    /// </summary>
    public void SetAuthenticatorKey(string key) => AuthenticatorKey = key;

    public void ClearAuthenticatorKey() => AuthenticatorKey = null;

    /// <summary>
    /// Each code works once: a case-sensitive exact match is removed, so using the same code again
    /// returns false.
    /// </summary>
    public bool UseRecoveryCode(string code)
    {
        var index = _recoveryCodes.IndexOf(code);
        if (index >= 0)
        {
            _recoveryCodes.RemoveAt(index);
            UpdatedAt = DateTimeOffset.UtcNow;
            return true;
        }
        return false;
    }

    #endregion

    #region Password Reset

    /// <summary>
    /// Each call replaces any earlier token, so only the latest one verifies. The token is 32 hex
    /// digits from a new GUID and expires after one hour.
    /// </summary>
    public string GeneratePasswordResetToken()
    {
        PasswordResetToken = Guid.NewGuid().ToString("N");
        PasswordResetTokenExpiry = DateTimeOffset.UtcNow.AddHours(1);
        UpdatedAt = DateTimeOffset.UtcNow;
        return PasswordResetToken;
    }

    /// <summary>
    /// A matching, unexpired token is cleared on success, so it works only once. An expired token
    /// returns false but stays stored until it is replaced.
    /// </summary>
    public bool VerifyPasswordResetToken(string token)
    {
        if (string.IsNullOrEmpty(PasswordResetToken) || PasswordResetToken != token)
            return false;

        if (PasswordResetTokenExpiry < DateTimeOffset.UtcNow)
            return false;

        PasswordResetToken = null;
        PasswordResetTokenExpiry = null;
        return true;
    }

    #endregion

    #region Email Verification

    /// <summary>
    /// Uses the same scheme as the reset token but stays valid for 24 hours; ChangeEmail discards
    /// it.
    /// </summary>
    public string GenerateEmailVerificationToken()
    {
        EmailVerificationToken = Guid.NewGuid().ToString("N");
        EmailVerificationTokenExpiry = DateTimeOffset.UtcNow.AddHours(24);
        UpdatedAt = DateTimeOffset.UtcNow;
        return EmailVerificationToken;
    }

    /// <summary>
    /// Success clears the token and marks the email confirmed; a wrong or expired token changes
    /// nothing.
    /// </summary>
    public bool VerifyEmailToken(string token)
    {
        if (string.IsNullOrEmpty(EmailVerificationToken) || EmailVerificationToken != token)
            return false;

        if (EmailVerificationTokenExpiry < DateTimeOffset.UtcNow)
            return false;

        EmailVerificationToken = null;
        EmailVerificationTokenExpiry = null;
        EmailConfirmed = true;
        return true;
    }

    #endregion

    #region Lockout

    public void RecordSuccessfulLogin()
    {
        LastLoginAt = DateTimeOffset.UtcNow;
        FailedLoginAttempts = 0;
        LockoutEnd = null;
    }

    /// <summary>
    /// The counter is not reset on lockout. With maxFailedAttempts 3, the third failure locks the
    /// account, and each later failure pushes LockoutEnd out again and raises another event until a
    /// successful login or Unlock resets the count.
    /// </summary>
    public void RecordFailedLogin(int maxFailedAttempts, TimeSpan lockoutDuration)
    {
        FailedLoginAttempts++;
        if (FailedLoginAttempts >= maxFailedAttempts)
        {
            LockoutEnd = DateTimeOffset.UtcNow.Add(lockoutDuration);
            RaiseDomainEvent(new UserLockedOutDomainEvent(Id, LockoutEnd.Value));
        }
    }

    public void Unlock()
    {
        FailedLoginAttempts = 0;
        LockoutEnd = null;
        UpdatedAt = DateTimeOffset.UtcNow;
        RaiseDomainEvent(new UserUnlockedDomainEvent(Id));
    }

    /// <summary>
    /// A LockoutEnd in the past is not cleared; it simply stops counting, and only a strictly later
    /// end time locks.
    /// </summary>
    public bool IsLockedOut() => LockoutEnd.HasValue && LockoutEnd.Value > DateTimeOffset.UtcNow;

    #endregion

    #region External Logins

    public void AddExternalLogin(string provider, string providerKey, string? displayName = null)
    {
        // Provider and key are compared case-sensitively, and an existing pair is left as it is,
        // keeping its old display name.
        if (_logins.Any(l => l.Provider == provider && l.ProviderKey == providerKey))
            return;

        _logins.Add(new UserLogin(provider, providerKey, displayName));
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    public void RemoveExternalLogin(string provider, string providerKey)
    {
        var login = _logins.FirstOrDefault(l => l.Provider == provider && l.ProviderKey == providerKey);
        if (login is not null)
        {
            _logins.Remove(login);
            UpdatedAt = DateTimeOffset.UtcNow;
        }
    }

    #endregion
}
