/*
 * Issues OAuth tokens from the token endpoint and dispatches each request by grant type. For
 * password, the client and the user are looked up first, the password is checked through a MediatR
 * LoginCommand, and a claims identity is built from the user, the scopes, the roles, the org data
 * and the license services. Client credentials produce a token whose subject is the client itself.
 * Authorization code and refresh requests reuse the principal that OpenIddict restored from the
 * presented token, check the user again, and recompute only the resources and the tier claim.
 * Every success ends in SignIn on the OpenIddict scheme, which turns the identity into tokens, and
 * every rejection ends in Forbid on the same scheme.
 */
using System.Security.Claims;
using MelneVex.Identity.Application.Authentication.Commands.Login;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Infrastructure.Persistence;
using BradeTro.Web.Services.Identity;
using MediatR;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;

namespace BradeTro.Web.Controllers.OpenIddict;

/// <summary>
/// Controller responsible for issuing access tokens (JWT) to authenticated users.
/// Supports OAuth2 <c>password</c>, <c>client_credentials</c>, <c>authorization_code</c>
/// and <c>refresh_token</c> grant types.
/// </summary>
[EnableRateLimiting("TokenEndpoint")]
public class TokenController : Controller
{
    private readonly ILogger<TokenController> _logger;
    private readonly IOpenIddictApplicationManager _applicationManager;
    private readonly IOpenIddictAuthorizationManager _authorizationManager;
    private readonly IOpenIddictScopeManager _scopeManager;
    private readonly IUserRepository _userRepository;
    private readonly IdentityDbContext _dbContext;
    /// <summary>
    /// MediatR sender, used here only to run LoginCommand so that password checks share the form
    /// login's lockout and failed-attempt handling.
    /// </summary>
    private readonly ISender _sender;

    public TokenController(
        ILogger<TokenController> logger,
        IOpenIddictApplicationManager applicationManager,
        IOpenIddictAuthorizationManager authorizationManager,
        IOpenIddictScopeManager scopeManager,
        IUserRepository userRepository,
        IdentityDbContext dbContext,
        ISender sender)
    {
        _logger = logger;
        _applicationManager = applicationManager;
        _authorizationManager = authorizationManager;
        _scopeManager = scopeManager;
        _userRepository = userRepository;
        _dbContext = dbContext;
        _sender = sender;
    }

    /// <summary>
    /// Token endpoint — the OpenIddict pipeline has already validated client credentials
    /// before this action is reached. Here we only need to:
    ///   1. Identify the grant type
    ///   2. Look up the end-user (for password / refresh flows)
    ///   3. Build and return the claims principal
    ///
    /// ✅ DO NOT call applicationManager.ValidateClientCredentialsAsync here —
    ///    the server already did it before invoking this action.
    /// </summary>
    [HttpPost("~/connect/token")]
    [IgnoreAntiforgeryToken]
    [Produces("application/json")]
    public async Task<IActionResult> Exchange()
    {
        // A null request means the OpenIddict server pipeline attached nothing to this
        // HttpContext, so the action throws instead of answering with Forbid.
        var request = HttpContext.GetOpenIddictServerRequest() ??
                      throw new InvalidOperationException("The OpenID Connect request cannot be retrieved.");

        if (request.IsPasswordGrantType())
        {
            return await HandlePasswordGrantAsync(request);
        }

        if (request.IsClientCredentialsGrantType())
        {
            return await HandleClientCredentialsGrantAsync(request);
        }

        // Code and refresh grants share one handler because both carry a principal that the server
        // has already validated and can restore.
        if (request.IsAuthorizationCodeGrantType() || request.IsRefreshTokenGrantType())
        {
            return await HandleAuthorizationCodeOrRefreshTokenGrantAsync();
        }

        // Any other grant type ends here in an exception, not in an OAuth error response.
        throw new InvalidOperationException("The specified grant type is not supported.");
    }

    
    private async Task<IActionResult> HandlePasswordGrantAsync(OpenIddictRequest request)
    {
        // A null ClientId is looked up as an empty string instead of being rejected up front.
        var application = await _applicationManager.FindByClientIdAsync(request.ClientId ?? string.Empty);
        
        if (application is null)
        {
            return Forbid(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }
        
        // The OAuth username field is treated as the user's email address.
        var email = Email.Of(request.Username ?? string.Empty);
        var user = await _userRepository.GetByEmailAsync(email);
        
        // An unknown user, an inactive user and a wrong password all get the same Forbid, so the
        // response does not show which check failed.
        if (user == null || !user.IsActive)
        {
            return Forbid(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        // The password is checked as the form login checks it: lockout, hash, failed attempts counted.
        if (!(await _sender.Send(new LoginCommand(request.Username ?? string.Empty, request.Password ?? string.Empty))).Success)
        {
            return Forbid(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        // Claims come from the user loaded by email above; only the Success flag of the login
        // result is used.
        var principal = await CreateClaimsPrincipalAsync(user, request.GetScopes(), request.ClientId);
        // OpenIddict serializes this principal, and each claim goes to the access or identity
        // token according to the destinations set on it.
        return SignIn(new ClaimsPrincipal(principal), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
    }

    /// <summary>
    /// Handles <c>client_credentials</c> grant. No user context — issues a client-identity token.
    /// </summary>
    private async Task<IActionResult> HandleClientCredentialsGrantAsync(OpenIddictRequest request)
    {
        var application = await _applicationManager.FindByClientIdAsync(request.ClientId ?? string.Empty);
        if (application is null)
            return Forbid(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);

        // A client-credentials token has no end-user, so the subject is the client id and goes to
        // the access token only.
        var identity = new ClaimsIdentity(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        identity.AddClaim("sub", await _applicationManager.GetClientIdAsync(application) ?? string.Empty,
            OpenIddictConstants.Destinations.AccessToken);
        // The requested scopes are copied as given, and the resources listed for them become the
        // token's audiences.
        identity.SetScopes(request.GetScopes());
        identity.SetResources(await _scopeManager.ListResourcesAsync(identity.GetScopes()).ToListAsync());

        return SignIn(new ClaimsPrincipal(identity), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
    }

    private async Task<IActionResult> HandleAuthorizationCodeOrRefreshTokenGrantAsync()
    {
        // For code and refresh grants this returns the principal stored in the presented code or
        // refresh token.
        var result = await HttpContext.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);

        if (result?.Principal is null)
        {
            return Forbid(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        // The subject must parse as a Guid. A client-credentials subject such as
        // "reporting-client" fails TryParse, currentUser stays null, and the request is forbidden.
        var currentUser = Guid.TryParse(result.Principal.GetClaim(OpenIddictConstants.Claims.Subject), out var userId)
            ? await _userRepository.GetByIdAsync(UserId.From(userId))
            : null;

        // Checking IsActive again stops a user deactivated after the first sign-in from getting
        // new tokens through a refresh.
        if (currentUser == null || !currentUser.IsActive)
        {
            return Forbid(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        // Every claim of the stored principal is carried over, so roles, org, edition and name
        // claims stay as they were first issued. Only the resources and the tier are recomputed
        // below.
        var identity = new ClaimsIdentity(result.Principal.Claims, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);

        // Re-derive resources from the carried-forward scopes so the aud claim is preserved
        identity.SetResources(await _scopeManager.ListResourcesAsync(identity.GetScopes()).ToListAsync());

        // On refresh: re-read the tier claim from the license cache to pick up any change that occurred since the
        // token was last issued.
        var licenseClaimService = HttpContext.RequestServices.GetService<LicenseClaimService>();
        // When no LicenseClaimService is registered, the tier claim carried from the old token is
        // kept unchanged.
        if (licenseClaimService is not null)
        {
            // The request is fetched again because this handler takes no parameter, and ClientId
            // may be null.
            var request = HttpContext.GetOpenIddictServerRequest();
            await licenseClaimService.RefreshTierClaimAsync(identity, request?.ClientId);
        }

        return SignIn(new ClaimsPrincipal(identity), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
    }

    /// <summary>
    /// Creates the <see cref="ClaimsIdentity"/> that will be serialized into
    /// the access token and identity token.
    /// </summary>
    private async Task<ClaimsIdentity> CreateClaimsPrincipalAsync(User user, IEnumerable<string>? scopes, string? clientId)
    {
        // Null scopes become an empty list for logging and for OrgClaimEmitter, while SetScopes
        // below still receives the original argument.
        var scopesList = scopes?.ToList() ?? new List<string>();
        
        _logger.LogDebug(
            "[TOKEN] Creating token | UserId={UserId} | Scopes={Scopes}",
            user.Id.Value,
            string.Join(" ", scopesList));
        
        var identity = new ClaimsIdentity(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);

        // ── Core identity claims ───────────────────────────────────────────────
        var subClaim = new Claim(OpenIddictConstants.Claims.Subject, user.Id.Value.ToString());
        subClaim.SetDestinations(
            OpenIddictConstants.Destinations.AccessToken,
            OpenIddictConstants.Destinations.IdentityToken);
        identity.AddClaim(subClaim);

        var emailClaim = new Claim(OpenIddictConstants.Claims.Email, user.Email.Value);
        emailClaim.SetDestinations(
            OpenIddictConstants.Destinations.AccessToken,
            OpenIddictConstants.Destinations.IdentityToken);
        identity.AddClaim(emailClaim);
        // Example: FirstName "Ana" and an empty LastName give "Ana " before Trim and "Ana" after
        // it.
        var nameClaim = new Claim(OpenIddictConstants.Claims.Name, $"{user.FirstName} {user.LastName}".Trim());
        nameClaim.SetDestinations(
            OpenIddictConstants.Destinations.AccessToken,
            OpenIddictConstants.Destinations.IdentityToken);
        identity.AddClaim(nameClaim);
        
        // Add user claims — exclude department and group (canonical org identifiers; never in token)
        foreach (var userClaim in user.Claims)
        {
            // Department and group claims are dropped here; org data reaches the token only
            // through OrgClaimEmitter below.
            if (userClaim.ClaimType is "department" or "group")
            {
                continue;
            }

            var claim = new Claim(userClaim.ClaimType, userClaim.ClaimValue);
            claim.SetDestinations(
                OpenIddictConstants.Destinations.AccessToken,
                OpenIddictConstants.Destinations.IdentityToken);
            identity.AddClaim(claim);
        }
        
        identity.SetScopes(scopes);
        // Resources must be set after the scopes, because they are looked up from the scopes just
        // stored on the identity.
        identity.SetResources(await _scopeManager.ListResourcesAsync(identity.GetScopes()).ToListAsync());

        // Add roles based on scopes
        // Token claims = snapshot of authority
        // Database (UserRole) = source of truth
        if (identity.HasScope(OpenIddictConstants.Scopes.Roles))
        {
            // Role claims are added only when the roles scope was requested, so a token without
            // that scope carries no roles from this method.
            _logger.LogDebug(
                "[TOKEN] 'roles' scope found | UserId={UserId}",
                user.Id.Value);

            var roleIds = user.RoleIds.ToList();
            // All roles are read untracked and matched in memory against the user's RoleIds. The
            // audience is kept only for logging alongside the name and is not added to the claim.
            var roles = await _dbContext.Roles
                .AsNoTracking()
                .ToListAsync();

            var roleEntries = roles
                .Where(r => roleIds.Contains(r.Id))
                .Select(r => (role: r.Name.Value, audience: r.ClientId))
                .ToList();
            
            _logger.LogDebug(
                "[TOKEN] Roles assigned | UserId={UserId} | Count={Count} | Roles={Roles}",
                user.Id.Value,
                roleEntries.Count,
                string.Join(",", roleEntries.Select(r => r.role))
            );

            foreach (var entry in roleEntries)
            {
                // Each matched role adds its own "roles" claim, so two roles with the same name
                // for different clients give two identical claims.
                var roleClaim = new Claim("roles", entry.role);
                roleClaim.SetDestinations(
                    OpenIddictConstants.Destinations.AccessToken,
                    OpenIddictConstants.Destinations.IdentityToken);
                identity.AddClaim(roleClaim);
            }
        }
        else
        {
            // Fallback:
            // We DO NOT block access here
            // Resource server decides access via role checks
            _logger.LogDebug(
                "[TOKEN] 'roles' scope NOT found | UserId={UserId} | Scopes={Scopes}",
                user.Id.Value,
                string.Join(" ", scopesList)
            );
        }

        // The department path is resolved before OrgClaimEmitter runs, so the emitter receives the
        // full hierarchy string instead of the stored department text.
        var departmentPath = await ResolveDepartmentPathAsync(user);
        OrgClaimEmitter.AddOrgClaims(identity, user, scopesList, departmentPath);

        // Edition claim from the license service
        var licenseService = HttpContext.RequestServices.GetService<ILicenseService>();
        // The edition claim is added only when an ILicenseService is registered.
        if (licenseService is not null)
        {
            var editionClaim = new Claim("edition", licenseService.CurrentEdition.ToString());
            editionClaim.SetDestinations(
                OpenIddictConstants.Destinations.AccessToken,
                OpenIddictConstants.Destinations.IdentityToken);
            identity.AddClaim(editionClaim);
        }

        // Issue tier claim from license cache
        var licenseClaimService = HttpContext.RequestServices.GetService<LicenseClaimService>();
        if (licenseClaimService is not null)
        {
            // The tier claim depends on the requesting client, and clientId may be null here.
            await licenseClaimService.AddTierClaimAsync(identity, clientId);
        }

        return identity;
    }

    /// <summary>
    /// Walks from the user's department up through ParentId links and joins the names root first.
    /// Example: Sales under Europe under Company gives "Company / Europe / Sales". With no
    /// DepartmentId, a missing first row or any exception, the stored Department string is returned
    /// instead.
    /// </summary>
    private async Task<string> ResolveDepartmentPathAsync(User user)
    {
        if (user.DepartmentId is null)
        {
            return user.Department;
        }

        try
        {
            var path = new List<string>();
            var cursor = await _dbContext.Departments
                .AsNoTracking()
                .FirstOrDefaultAsync(d => d.Id == user.DepartmentId);

            // The guard limits the walk to 100 names, so a ParentId cycle cannot loop forever.
            var guard = 0;
            while (cursor is not null && guard < 100)
            {
                // Inserting at index 0 puts each parent before its child, so the finished list
                // reads from root to leaf.
                path.Insert(0, cursor.Name);
                if (cursor.ParentId is null)
                {
                    break;
                }

                cursor = await _dbContext.Departments
                    .AsNoTracking()
                    .FirstOrDefaultAsync(d => d.Id == cursor.ParentId);
                guard++;
            }

            // An empty path means the user's DepartmentId matched no row, so the stored department
            // text is used instead.
            return path.Count > 0 ? string.Join(" / ", path) : user.Department;
        }
        catch
        {
            // Any query failure falls back to the stored department text, so token issuing goes on
            // without the hierarchy.
            return user.Department;
        }
    }
}
