/*
 * Enriches authenticated principals with data from the identity database. The user is matched by
 * email claim first, then by a GUID sub or NameIdentifier claim. The transformation then drops an
 * empty role claim and adds an email claim if none came in. It also adds one role-name claim per
 * assigned role and one permission-code claim per distinct permission across those roles.
 * Unauthenticated or unmatched principals, and any while the database cannot be read, are
 * returned untouched. All database work runs synchronously before a completed Task is returned.
 */
using System.Security.Claims;
using MelneVex.Identity.Domain.Permissions;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;

namespace BradeTro.Web.Services.Identity;

public class UserClaimsTransformation : IClaimsTransformation
{
    private readonly IdentityDbContext _dbContext;

    public UserClaimsTransformation(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
    {
        if (principal.Identity?.IsAuthenticated != true)
            return Task.FromResult(principal);

        var email = principal.FindFirst("email")?.Value;
        // The sub claim is preferred, and NameIdentifier is used only when sub is absent.
        var sub = principal.FindFirst("sub")?.Value ?? principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;

        // Look up user by email, or by sub (user id)
        User? user = null;
        try
        {
            if (!string.IsNullOrEmpty(email))
            {
                user = _dbContext.Users.FirstOrDefault(u => u.Email == Email.Of(email));
            }
            // This is a fallback used only when the email lookup found nothing. A sub that is not a
            // GUID is ignored.
            if (user is null && !string.IsNullOrEmpty(sub) && Guid.TryParse(sub, out var subGuid))
            {
                user = _dbContext.Users.FirstOrDefault(u => u.Id == UserId.From(subGuid));
            }
        }
        catch
        {
            // The database is unreachable (degraded mode): the principal goes on untouched, so the
            // degraded-mode gate can send the request to /setup.
        }

        if (user is null)
            return Task.FromResult(principal);

        // Drop an empty role claim, then add email claim if not present
        var identity = (ClaimsIdentity)principal.Identity!;
        // Only the first empty role claim is removed.
        var emptyRoleClaim = identity.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Role && string.IsNullOrEmpty(c.Value));
        if (emptyRoleClaim != null)
            identity.TryRemoveClaim(emptyRoleClaim);

        if (string.IsNullOrEmpty(email))
        {
            if (!string.IsNullOrEmpty(user.Email?.Value))
                identity.AddClaim(new Claim("email", user.Email.Value));
        }

        // Add role claims
        foreach (var roleId in user.RoleIds)
        {
            // Each role id is queried separately, and ids with no matching role add nothing.
            var role = _dbContext.Roles.FirstOrDefault(r => r.Id == roleId);
            if (role != null)
                identity.AddClaim(new Claim(ClaimTypes.Role, role.Name.Value));
        }

        // Add permission claims for all roles the user has
        var roleIds = user.RoleIds.ToList();
        // All roles and permissions are loaded and filtered in memory. For example, roles A{p1,p2}
        // and B{p2,p3} yield p1, p2 and p3 once each, because of Distinct.
        var roles = _dbContext.Roles.ToList();
        var rolesWithPerms = roles.Where(r => roleIds.Contains(r.Id)).ToList();
        var rolesWithPermissions = rolesWithPerms.SelectMany(r => r.PermissionIds).Distinct().ToList();
        var permissions = _dbContext.Permissions.ToList();
        var userPermissions = permissions.Where(p => rolesWithPermissions.Contains(p.Id)).ToList();

        foreach (var perm in userPermissions)
        {
            // Each claim has type permission and the permission's code as its value.
            identity.AddClaim(new Claim("permission", perm.Code.Value));
        }

        return Task.FromResult(principal);
    }
}
