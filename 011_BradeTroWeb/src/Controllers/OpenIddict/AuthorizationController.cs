/*
 * Runs the OpenID Connect authorize and logout endpoints on top of OpenIddict. An authorize
 * request first needs a cookie-authenticated user with a sub claim; otherwise the browser is
 * challenged to log in and then returns to the same authorize URL. The user's access groups are
 * checked against the requesting client, and denied users are redirected to an access-denied page
 * whose details travel in a cookie. The application's consent type and any stored permanent
 * authorization then decide between signing in, rendering the consent page or forbidding. Signing
 * in builds a fresh identity from the database with subject, email, name, org claims, scopes,
 * resources, amr, client-scoped roles, edition and tier.
 */
using System.Security.Claims;
using MelneVex.Identity.Domain.AccessGroups;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Infrastructure.Persistence;
using BradeTro.Web.Services.Identity;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace BradeTro.Web.Controllers.OpenIddict
{
    /// <summary>
    /// The "AuthEndpoint" rate-limit policy covers both actions, and antiforgery validation is
    /// skipped, so POSTs to authorize and logout are accepted without an antiforgery token.
    /// </summary>
    [EnableRateLimiting("AuthEndpoint")]
    [IgnoreAntiforgeryToken]
    public class AuthorizationController : Controller
    {
        private readonly ILogger<AuthorizationController> _logger;
        private readonly IOpenIddictApplicationManager _applicationManager;
        private readonly IOpenIddictAuthorizationManager _authorizationManager;
        private readonly IOpenIddictScopeManager _scopeManager;
        private readonly IdentityDbContext _dbContext;
        private readonly OidcAuthorizeMetrics _metrics;
        private readonly OidcAccessDeniedPage _accessDeniedPage;
        private readonly ConsentPage _consentPage;

        /// <summary>
        /// Every query this controller runs through _dbContext uses AsNoTracking, so no entity read
        /// here is tracked.
        /// </summary>
        public AuthorizationController(
            ILogger<AuthorizationController> logger,
            IOpenIddictApplicationManager applicationManager,
            IOpenIddictAuthorizationManager authorizationManager,
            IOpenIddictScopeManager scopeManager,
            IdentityDbContext dbContext,
            OidcAuthorizeMetrics metrics,
            OidcAccessDeniedPage accessDeniedPage,
            ConsentPage consentPage)
        {
            _logger = logger;
            _applicationManager = applicationManager;
            _authorizationManager = authorizationManager;
            _scopeManager = scopeManager;
            _dbContext = dbContext;
            _metrics = metrics;
            _accessDeniedPage = accessDeniedPage;
            _consentPage = consentPage;
        }

        [HttpGet("~/connect/authorize")]
        [HttpPost("~/connect/authorize")]
        public async Task<IActionResult> Authorize()
        {
            // The request is the one OpenIddict parsed for this endpoint; without it nothing below
            // can run, so the action throws instead of answering.
            var request = HttpContext.GetOpenIddictServerRequest()
                ?? throw new InvalidOperationException("The OpenID Connect request cannot be retrieved.");
            // The attempt is recorded before any authentication or access check, so
            // unauthenticated and denied requests are counted too; a missing client_id is recorded
            // as "<unknown>".
            _metrics.RecordAttempt(request.ClientId ?? "<unknown>", request.CodeChallenge);

            var result = await HttpContext.AuthenticateAsync(CookieAuthenticationDefaults.AuthenticationScheme);

            if (!result.Succeeded || result.Principal == null)
            {
                // Returning to Request.Path plus QueryString replays the same authorize request,
                // with all its OIDC parameters, once the cookie login completes.
                return Challenge(
                    new AuthenticationProperties { RedirectUri = Request.Path + Request.QueryString },
                    CookieAuthenticationDefaults.AuthenticationScheme);
            }

            // An unknown client_id throws instead of producing an OIDC error response; a missing
            // one is looked up as an empty string.
            var application = await _applicationManager.FindByClientIdAsync(request.ClientId ?? string.Empty)
                ?? throw new InvalidOperationException("The application cannot be found.");

            var subject = result.Principal.FindFirst("sub")?.Value;
            if (string.IsNullOrEmpty(subject))
            {
                // A cookie principal without a sub claim cannot be turned into tokens, so the
                // cookie is cleared first and the user has to log in again.
                await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
                return Challenge(
                    new AuthenticationProperties { RedirectUri = Request.Path + Request.QueryString },
                    CookieAuthenticationDefaults.AuthenticationScheme);
            }

            // The group check runs before any consent handling, so a user outside every allowing
            // group never sees the consent page or gets an authorization created.
            if (!await CheckUserClientAccessAsync(subject, request.ClientId ?? string.Empty))
            {
                var displayName = await _applicationManager.GetDisplayNameAsync(application) ?? request.ClientId ?? string.Empty;
                var callerEmail = result.Principal?.FindFirst("email")?.Value
                    ?? result.Principal?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value
                    ?? "";
                // Human-readable reason shown on the access-denied page.
                var reason = $"You do not have permission to access '{displayName}'. " +
                             $"Your account is not in any access group that includes this OIDC client. Ask an administrator to add you to a group that allows this application, or create such a group.";
                // Short opaque error reference for support.
                var errorRef = Guid.NewGuid().ToString("N")[..8];
                // Post-login target: only the origin of the OIDC redirect_uri is stored.
                var returnTo = "";
                if (!string.IsNullOrEmpty(request.RedirectUri)
                    && Uri.TryCreate(request.RedirectUri, UriKind.Absolute, out var returnUri))
                {
                    returnTo = returnUri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);
                }
                // The denial details reach the access-denied page through a cookie built by the
                // page helper instead of the redirect's query string.
                _accessDeniedPage.WriteCookie(
                    Response,
                    _accessDeniedPage.BuildCookieValue(request.ClientId ?? string.Empty, displayName, callerEmail, reason, errorRef, returnTo),
                    Request.IsHttps);
                // Log who was denied and the error ref, but not the reason text.
                _logger.LogInformation("[AUTH] Access denied | Subject={Subject} | ClientId={ClientId} | ClientName={ClientName} | Ref={ErrorRef}",
                    subject, request.ClientId ?? string.Empty, displayName, errorRef);
                return Redirect("/connect/access-denied");
            }

            var consentType = await _applicationManager.GetConsentTypeAsync(application);

            // Only valid, permanent authorizations for this subject, this application's internal
            // id (not its client_id) and the requested scopes count; the list is materialized so
            // it can be tested several times below.
            List<object> authorizations = [.. await _authorizationManager.FindAsync(
                subject,
                await _applicationManager.GetIdAsync(application) ?? string.Empty,
                Statuses.Valid,
                AuthorizationTypes.Permanent,
                request.GetScopes()).ToListAsync()];

            // Cases are tested top to bottom, so for an Explicit client a stored authorization
            // signs the user in before any consent parameter is read; consent=yes, consent=no and
            // the bare consent page apply only when none is stored.
            switch (consentType)
            {
                // With External consent, granting cannot happen in this flow, so a user without a
                // stored authorization is refused.
                case ConsentTypes.External when !authorizations.Any():
                    return Forbid(
                        authenticationSchemes: [OpenIddictServerAspNetCoreDefaults.AuthenticationScheme],
                        properties: null);

                // Implicit consent signs in without looking at stored authorizations at all.
                case ConsentTypes.Implicit:
                case ConsentTypes.External when authorizations.Any():
                case ConsentTypes.Explicit when authorizations.Any():
                    return await SignInAsync(result.Principal, subject, request.GetScopes(), request.ClientId ?? string.Empty);

                case ConsentTypes.Explicit when HttpMethods.IsPost(Request.Method) &&
                    request.HasParameter("consent") &&
                    request.GetParameter("consent")?.ToString() == "yes":
                    {
                        // Reaching this case means the list was empty, so a new permanent
                        // authorization is created, and later requests for the same scopes find it
                        // in the lookup above and skip the consent page.
                        var authorization = authorizations.LastOrDefault();
                        if (authorization is null)
                        {
                            authorization = await _authorizationManager.CreateAsync(
                                principal: result.Principal,
                                subject: subject,
                                client: await _applicationManager.GetIdAsync(application) ?? string.Empty,
                                type: AuthorizationTypes.Permanent,
                                scopes: request.GetScopes());
                        }
                        return await SignInAsync(result.Principal, subject, request.GetScopes(), request.ClientId ?? string.Empty);
                    }

                // An explicit "no" returns an OIDC access-denied response to the client rather
                // than rendering anything.
                case ConsentTypes.Explicit when request.HasParameter("consent") &&
                    request.GetParameter("consent")?.ToString() == "no":
                    return Forbid(
                        authenticationSchemes: [OpenIddictServerAspNetCoreDefaults.AuthenticationScheme],
                        properties: null);

                // Any other consent value, none, or a yes not posted from the page renders the
                // consent page again; for example consent=maybe shows the page just as a first
                // visit does.
                case ConsentTypes.Explicit:
                    var clientDisplayName = await _applicationManager.GetDisplayNameAsync(application) ?? request.ClientId ?? string.Empty;
                    return Content(_consentPage.RenderHtml(Request, clientDisplayName, request.GetScopes()), "text/html; charset=utf-8");

                // Consent types not handled above are refused.
                default:
                    return Forbid(
                        authenticationSchemes: [OpenIddictServerAspNetCoreDefaults.AuthenticationScheme],
                        properties: null);
            }
        }

        [HttpGet("~/connect/logout")]
        [HttpPost("~/connect/logout")]
        public IActionResult Logout()
        {
            // Signing out of the OpenIddict scheme completes the end-session request, and signing
            // out of the cookie scheme removes the local login, so the next authorize request
            // challenges again.
            return SignOut(
                authenticationSchemes: [OpenIddictServerAspNetCoreDefaults.AuthenticationScheme, CookieAuthenticationDefaults.AuthenticationScheme]);
        }

        /// <summary>
        /// The OpenIddict sign-in turns this identity into the authorization response, so only
        /// claims built in CreateClaimsIdentityAsync reach the client.
        /// </summary>
        private async Task<IActionResult> SignInAsync(ClaimsPrincipal principal, string subject, IEnumerable<string> scopes, string clientId)
        {
            var identity = await CreateClaimsIdentityAsync(principal, subject, scopes, clientId);
            return SignIn(new ClaimsPrincipal(identity), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        private async Task<ClaimsIdentity> CreateClaimsIdentityAsync(ClaimsPrincipal principal, string subject, IEnumerable<string> scopes, string clientId)
        {
            // The identity is built fresh rather than copied from the cookie principal; claims the
            // cookie carries but that are not added here never reach the tokens.
            var identity = new ClaimsIdentity(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            identity.SetClaim(Claims.Subject, subject);

            // A subject that is not a GUID, or has no user row, yields an identity with only sub,
            // scopes, resources, and possibly edition and tier.
            if (Guid.TryParse(subject, out var userId))
            {
                var user = await _dbContext.Users.AsNoTracking()
                    .FirstOrDefaultAsync(u => u.Id == UserId.From(userId));

                if (user != null)
                {
                    var emailClaim = new Claim(Claims.Email, user.Email.Value);
                    emailClaim.SetDestinations("access_token", "id_token");
                    identity.AddClaim(emailClaim);

                    // Trim removes the space left when a part is empty, e.g. FirstName "Ana" with
                    // an empty LastName gives "Ana".
                    var nameClaim = new Claim(Claims.Name, $"{user.FirstName} {user.LastName}".Trim());
                    nameClaim.SetDestinations("access_token", "id_token");
                    identity.AddClaim(nameClaim);

                    var departmentPath = await ResolveDepartmentPathAsync(user, System.Threading.CancellationToken.None);
                    OrgClaimEmitter.AddOrgClaims(identity, user, scopes, departmentPath);
                }
            }

            // Restrict to scopes from the authorization request
            identity.SetScopes(scopes);
            // Resources are derived from the granted scopes through the scope manager and set on
            // the identity, so the access token's audiences follow the requested scopes.
            var resourceList = await _scopeManager.ListResourcesAsync(identity.GetScopes()).ToListAsync();
            identity.SetResources(resourceList);

            // Per-user MFA status as an AMR claim so downstream apps can
            // enforce step-up on sensitive operations.
            // amr=["pwd"]             → email+password only
            // amr=["mfa"]             → email+password + second factor
            // RFC 8176 compliant.
            if (Guid.TryParse(subject, out var mfaUserId))
            {
                // The user is read again here; a subject without a matching user gets no amr
                // claim.
                var mfaUser = await _dbContext.Users.AsNoTracking()
                    .FirstOrDefaultAsync(u => u.Id == UserId.From(mfaUserId));
                if (mfaUser != null)
                {
                    var amr = mfaUser.TwoFactorEnabled ? "mfa" : "pwd";
                    var amrClaim = new Claim("amr", amr);
                    amrClaim.SetDestinations("access_token", "id_token");
                    identity.AddClaim(amrClaim);
                }
            }

            // Add roles if roles scope was requested
            if (identity.HasScope("roles"))
            {
                // Role claims are added only when the "roles" scope is among the requested scopes
                // set above.
                await AddRoleClaimsAsync(identity, subject, clientId);
            }

            // Add license edition claim — consuming apps check this claim
            // to see what features/menus are visible.
            var identityLicenseService = HttpContext.RequestServices.GetService<MelneVex.Identity.Application.Common.Interfaces.ILicenseService>();
            // The service is resolved optionally; when none is registered the token simply carries
            // no edition claim.
            if (identityLicenseService != null)
            {
                var edClaim = new Claim("edition", identityLicenseService.CurrentEdition.ToString());
                edClaim.SetDestinations("access_token", "id_token");
                identity.AddClaim(edClaim);
            }

            // Runtime-tier claim so consuming apps can read entitlements
            // from the access token.
            var licenseClaimService = HttpContext.RequestServices.GetService<LicenseClaimService>();
            // Likewise, without a registered LicenseClaimService no tier claim is added.
            if (licenseClaimService != null)
                await licenseClaimService.AddTierClaimAsync(identity, clientId);

            return identity;
        }

        private async Task AddRoleClaimsAsync(ClaimsIdentity identity, string subject, string clientId)
        {
            _logger.LogDebug("[AUTH] AddRoleClaimsAsync called | Subject={Subject} | ClientId={ClientId}", subject, clientId);
            if (!Guid.TryParse(subject, out var userId))
                return;

            var user = await _dbContext.Users.AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == UserId.From(userId));

            if (user == null)
            {
                _logger.LogDebug("[AUTH] User not found for subject {Subject}", subject);
                return;
            }

            // A null RoleIds collection counts as no roles, which returns before the roles table
            // is read.
            var roleIds = user.RoleIds?.ToList() ?? new List<RoleId>();
            _logger.LogDebug("[AUTH] User has {RoleCount} role IDs", roleIds.Count);

            if (!roleIds.Any())
                return;

            // All roles are loaded and filtered in memory, so the client filter below runs on the
            // loaded list.
            var allRoles = await _dbContext.Roles.AsNoTracking().ToListAsync();
            _logger.LogDebug("[AUTH] Total roles in DB: {TotalRoles}", allRoles.Count);

            // The admin client gets global roles (ClientId null) plus its own, other clients only
            // roles bound to their client id. With role A global, B bound to "melnevex-admin" and C
            // bound to client x, the admin client receives A and B, client x receives C.
            var userRoles = clientId == "melnevex-admin"
                ? allRoles
                    .Where(r => roleIds.Contains(r.Id) && (r.ClientId == null || r.ClientId == clientId))
                    .ToList()
                : allRoles
                    .Where(r => roleIds.Contains(r.Id) && r.ClientId == clientId)
                    .ToList();
            _logger.LogDebug("[AUTH] Filtered roles for ClientId={ClientId}: {RoleNames}", clientId, string.Join(",", userRoles.Select(r => r.Name.Value)));

            foreach (var role in userRoles)
            {
                // Each role becomes a separate "roles" claim, so a user with two matching roles
                // gets two claims of that type in both tokens.
                var roleClaim = new Claim("roles", role.Name.Value);
                roleClaim.SetDestinations("access_token", "id_token");
                identity.AddClaim(roleClaim);
            }

            _logger.LogDebug("[AUTH] Added {Count} role claims to identity", userRoles.Count);
        }

        // Walk Department.ParentId up to 100 ancestors and join names with " / ".
        // Falls back to the flat free-text Department field on any error so a
        // tangled tree never breaks token issuance.
        private async Task<string?> ResolveDepartmentPathAsync(User user, CancellationToken ct)
        {
            // Without a DepartmentId the free-text Department field is returned as is, which may
            // be null.
            if (user.DepartmentId is null) return user.Department;
            try
            {
                const int MaxDepth = 100;
                var names = new List<string>();
                var cursor = await _dbContext.Departments.AsNoTracking()
                    .FirstOrDefaultAsync(d => d.Id == user.DepartmentId, ct);
                var depth = 0;
                // depth++ < MaxDepth lets the loop read at most 100 departments, so a parent cycle
                // ends after 100 names instead of looping forever. For Child whose parent is Root,
                // Child is inserted, then Root in front, giving "Root / Child".
                while (cursor is not null && depth++ < MaxDepth)
                {
                    names.Insert(0, cursor.Name);
                    if (cursor.ParentId is null) break;
                    cursor = await _dbContext.Departments.AsNoTracking()
                        .FirstOrDefaultAsync(d => d.Id == cursor.ParentId, ct);
                }
                // A DepartmentId that points at no row leaves names empty and falls back to the
                // free-text field.
                return names.Count > 0 ? string.Join(" / ", names) : user.Department;
            }
            catch
            {
                return user.Department;
            }
        }

        /// <summary>
        /// Check if a user has access to a specific client/application.
        /// </summary>
        private async Task<bool> CheckUserClientAccessAsync(string subject, string clientId)
        {
            // A missing subject or client id means no access, before any database read.
            if (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(clientId))
                return false;

            // The admin app itself is always allowed (platform admin tool)
            if (clientId == "melnevex-admin")
                return true;

            if (!Guid.TryParse(subject, out var userId))
                return false;

            // All users are loaded and matched in memory on the GUID value of their id.
            var allUsers = await _dbContext.Users.AsNoTracking().ToListAsync();
            var user = allUsers.FirstOrDefault(u => u.Id.Value == userId);
            if (user == null)
                return false;

            // A null AccessGroupIds collection is treated as empty and leads to denial below.
            var accessGroupIds = user.AccessGroupIds?.Select(g => g.Value).ToList()
                ?? new List<Guid>();

            if (!accessGroupIds.Any())
            {
                Console.WriteLine("[AuthorizationController] User " + subject + " has no access groups, denying access to " + clientId);
                return false;
            }

            // Group ids on the user that match no stored group are simply ignored.
            var allGroups = await _dbContext.AccessGroups.AsNoTracking().ToListAsync();
            var userGroups = allGroups
                .Where(g => accessGroupIds.Contains(g.Id.Value))
                .ToList();

            foreach (var group in userGroups)
            {
                // The first group whose HasAccessToClient returns true grants access; group order
                // does not change the outcome, only which group name is logged.
                if (group.HasAccessToClient(clientId))
                {
                    Console.WriteLine($"[AuthorizationController] User {subject} has access to {clientId} via group '{group.Name.Value}'");
                    return true;
                }
            }

            Console.WriteLine($"[AuthorizationController] User {subject} has no access groups that allow {clientId}, denying access");
            return false;
        }
    }
}
