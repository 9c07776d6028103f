/*
 * Adds department and group claims to an identity being issued, each gated by the matching scope
 * name and aimed at both the access token and the identity token. When a department path is given,
 * it replaces the user's Department and is expanded into ancestor group claims, which come before
 * the user's own groups.
 */
using System.Linq;
using System.Security.Claims;
using MelneVex.Identity.Domain.Users;
using OpenIddict.Abstractions;

namespace BradeTro.Web.Controllers.OpenIddict;

/// <summary>
/// Emits claims for the optional `department` and `groups` scopes.
///
///   department    — a single string: the given department path when set,
///                   otherwise the user's own Department string.
///   groups        — one `group` claim per ancestor of the department path
///                   (when set), plus one per entry of the user's groups.
///
/// Both claims are emitted on access_token AND id_token so a resource server
/// can authorize without a userinfo round-trip.
/// </summary>
public static class OrgClaimEmitter
{
    public const string DepartmentScope = "department";
    public const string GroupsScope     = "groups";

    /// <summary>
    /// Appends department/group claims to the identity if the corresponding
    /// scope is granted on the token (i.e. declared in `scopes`).
    /// </summary>
    /// <param name="departmentPath">
    /// When non-blank, used instead of the user's Department and expanded
    /// into ancestor groups.
    /// </param>
    public static void AddOrgClaims(
        ClaimsIdentity identity,
        User user,
        IEnumerable<string>? scopes,
        string? departmentPath = null)
    {
        // A null scope list becomes empty, so no claim is added. Scope names match
        // case-sensitively, so "Groups" does not enable group claims.
        var scopeList = scopes?.ToList() ?? new List<string>();
        var destinations = new[] { OpenIddictConstants.Destinations.AccessToken, OpenIddictConstants.Destinations.IdentityToken };

        // A blank path falls back to the user's Department. When both are blank, no department
        // claim is added.
        var dept = !string.IsNullOrWhiteSpace(departmentPath) ? departmentPath : user.Department;
        if (scopeList.Contains(DepartmentScope, StringComparer.Ordinal) && !string.IsNullOrWhiteSpace(dept))
        {
            var depClaim = new Claim(DepartmentScope, dept);
            depClaim.SetDestinations(destinations);
            identity.AddClaim(depClaim);
        }

        if (scopeList.Contains(GroupsScope, StringComparer.Ordinal))
        {
            // Path ancestors first (e.g. "A", "A / B") so callers can match on
            // a parent group without knowing the full leaf path.
            if (!string.IsNullOrWhiteSpace(departmentPath))
            {
                foreach (var ancestor in ExpandAncestors(departmentPath))
                {
                    var grpClaim = new Claim("group", ancestor);
                    grpClaim.SetDestinations(destinations);
                    identity.AddClaim(grpClaim);
                }
            }

            // Blank entries are skipped. Duplicates are not removed, so a group equal to an
            // ancestor is emitted twice.
            foreach (var grp in user.Groups)
            {
                if (string.IsNullOrWhiteSpace(grp)) continue;
                var grpClaim = new Claim("group", grp);
                grpClaim.SetDestinations(destinations);
                identity.AddClaim(grpClaim);
            }
        }
    }

    /// <summary>
    /// Splits "A / B / C" (delimited by "/", "＞" or ">") into
    /// ["A", "A / B", "A / B / C"] so callers can match a parent group.
    /// </summary>
    private static IEnumerable<string> ExpandAncestors(string departmentPath)
    {
        // Separators are normalised to " / " and blank segments are dropped. For example, "Sales >
        // East / " gives the parts [Sales, East], which yield "Sales" and then "Sales / East".
        var parts = departmentPath
            .Split(new[] { '/', '＞', '>' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();
        // A path made only of separators, such as "/ >", yields no ancestors.
        if (parts.Count == 0) yield break;

        var trail = new List<string>();
        foreach (var part in parts)
        {
            trail.Add(part);
            yield return string.Join(" / ", trail);
        }
    }
}
