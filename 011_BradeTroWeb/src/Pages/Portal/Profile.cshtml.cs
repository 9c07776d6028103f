/*
 * Backs the signed-in user's profile page. GET reads the user id from the name-identifier claim,
 * loads the profile through a MediatR query and lists that user's API keys from ApiKeyService. The
 * create and revoke POST handlers also act only for that id, store their outcome in TempData and
 * always redirect back to the page. The GET after that redirect reloads the key list and can read
 * the once-only secret or the message. When no profile is loaded, the display name and initials
 * fall back to claims.
 */
using System.Security.Claims;
using MelneVex.Identity.Application.Users.DTOs;
using MelneVex.Identity.Application.Users.Queries.GetUserById;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Services;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Pages.Portal;

[Microsoft.AspNetCore.Authorization.Authorize]
public class ProfileModel : PageModel
{
    private readonly ISender _sender;
    private readonly ApiKeyService _apiKeyService;
    private readonly ILogger<ProfileModel> _logger;

    public List<string> UserRoles { get; private set; } = new();
    public List<ApiKey> ApiKeys { get; private set; } = new();
    /// <summary>
    /// Starts true and becomes false on every path through OnGetAsync, including early return and
    /// failure.
    /// </summary>
    public bool Loading { get; private set; } = true;

    // API key creation — the plain-text secret comes back once via TempData on the
    // redirect that follows a successful create.
    [BindProperty]
    public string NewKeyName { get; set; } = string.Empty;
    /// <summary>
    /// A value of zero or less creates a key with no lifetime; see the conversion in
    /// OnPostCreateKeyAsync.
    /// </summary>
    [BindProperty]
    public int NewKeyLifetimeDays { get; set; }
    /// <summary>
    /// The service call receives this id together with the current user's id, so revocation is
    /// requested for that user only.
    /// </summary>
    [BindProperty]
    public int RevokeKeyId { get; set; }

    public ProfileModel(ISender sender, ApiKeyService apiKeyService, ILogger<ProfileModel> logger)
    {
        _sender = sender;
        _apiKeyService = apiKeyService;
        _logger = logger;
    }

    public UserDto? UserProfile { get; private set; }
    public string? ErrorMessage { get; private set; }

    /// <summary>
    /// With a profile, the first and last names are joined and trimmed so a missing part leaves no
    /// stray space, and the claim fallbacks are not tried. Without one, it tries the standard name
    /// claim, then "name", then the email claim, then "User".
    /// </summary>
    public string DisplayName => UserProfile is not null
        ? $"{UserProfile.FirstName} {UserProfile.LastName}".Trim()
        : User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")
          ?? User.FindFirstValue("name")
          ?? User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")
          ?? "User";

    public string Initials
    {
        get
        {
            // If the profile or its FirstName is null, the first character of DisplayName is used
            // instead. For example, FirstName "mia" and LastName "ng" give "MN".
            var first = UserProfile?.FirstName?.FirstOrDefault().ToString()
                        ?? DisplayName.FirstOrDefault().ToString();
            var last  = UserProfile?.LastName?.FirstOrDefault().ToString() ?? "";
            return (first + last).ToUpper();
        }
    }

    /// <summary>
    /// Null when the claim is absent or is not a GUID. Every handler checks this before doing any
    /// work.
    /// </summary>
    private Guid? CurrentUserId =>
        Guid.TryParse(User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier"), out var id)
            ? id : null;

    public async Task OnGetAsync()
    {
        var userId = CurrentUserId;
        // With no usable id the page renders empty lists and no error message.
        if (userId is null) { Loading = false; return; }

        try
        {
            var query = new GetUserByIdQuery(userId.Value);
            var dto = await _sender.Send(query);
            UserProfile = dto;
            // A null profile leaves UserRoles empty, but the keys are still loaded.
            if (UserProfile is not null)
                UserRoles = UserProfile.Roles;
            ApiKeys = await _apiKeyService.ListForUserAsync(userId.Value);
            _logger.LogInformation("[Portal.Profile] OnGetAsync: profile loaded. UserId={UserId}, Email='{Email}', ApiKeyCount={Count}",
                userId.Value, UserProfile?.Email, ApiKeys.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Portal.Profile] OnGetAsync: error loading profile");
            // The profile may already be set when the key listing fails, so the page can show
            // partial data next to this message.
            ErrorMessage = "Failed to load profile.";
        }
        finally
        {
            Loading = false;
        }
    }

    public async Task<IActionResult> OnPostCreateKeyAsync()
    {
        var userId = CurrentUserId;
        if (userId is null)
        {
            _logger.LogWarning("[Portal.Profile] OnPostCreateKeyAsync: user has no NameIdentifier claim, aborting");
            return RedirectToPage();
        }

        // Tries the standard email claim, then "email". If both are empty, the profile query below
        // supplies the address.
        var email = User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")
                    ?? User.FindFirstValue("email")
                    ?? "";
        // Computed before the profile fallback, so it can still be empty when the email claims are
        // missing.
        var displayName = User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name") ?? email;
        if (string.IsNullOrWhiteSpace(email))
        {
            try
            {
                var dto = await _sender.Send(new GetUserByIdQuery(userId.Value));
                email = dto?.Email ?? "";
            }
            catch (Exception ex1)
            {
                // A failed lookup does not stop creation; the key is then created with an empty
                // createdBy.
                _logger.LogWarning(ex1, "[Portal.Profile] OnPostCreateKeyAsync: profile email fallback failed");
            }
        }

        _logger.LogInformation("[Portal.Profile] OnPostCreateKeyAsync: create requested. Name='{Name}', LifetimeDays={LifetimeDays}, UserId={UserId}, Email='{Email}'",
            NewKeyName, NewKeyLifetimeDays, userId, email);

        try
        {
            var keyName = NewKeyName?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(keyName))
            {
                _logger.LogWarning("[Portal.Profile] OnPostCreateKeyAsync: name is empty, rejecting");
                TempData["KeyError"] = "A name for the API key is required.";
                return RedirectToPage();
            }

            // For example, 30 gives a 30-day TimeSpan, while 0 or a negative value passes null.
            var lifetime = NewKeyLifetimeDays > 0 ? TimeSpan.FromDays(NewKeyLifetimeDays) : (TimeSpan?)null;
            _logger.LogInformation("[Portal.Profile] OnPostCreateKeyAsync: calling ApiKeyService.CreateAsync. Lifetime={Lifetime}, DisplayName='{DisplayName}', UserId={UserId}", lifetime, displayName, userId);

            // The display name is stored as the key's customer name. createdByUserId links the key
            // to the same id that revocation later checks.
            var created = await _apiKeyService.CreateAsync(
                name: keyName,
                customerName: displayName,
                lifetime: lifetime,
                createdBy: email,
                createdByUserId: userId);
            _logger.LogInformation("[Portal.Profile] OnPostCreateKeyAsync: key created. Id={Id}, Prefix='{Prefix}', Name='{Name}'",
                created.Key.Id, created.Key.KeyPrefix, created.Key.Name);
            TempData["CreatedKeyName"] = created.Key.Name;
            // The plain-text secret is kept only in TempData, which carries it across the redirect
            // to the next request.
            TempData["CreatedKeySecret"] = created.PlainTextSecret;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Portal.Profile] OnPostCreateKeyAsync: error creating API key. Name='{Name}', LifetimeDays={LifetimeDays}, UserId={UserId}",
                NewKeyName, NewKeyLifetimeDays, userId);
            // The exception text is shown to the user as it is.
            TempData["KeyError"] = $"Could not create the API key: {ex.Message}";
        }

        // Redirecting after the post means a browser refresh does not submit a second create.
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRevokeKeyAsync()
    {
        var userId = CurrentUserId;
        if (userId is null)
            return RedirectToPage();

        try
        {
            var ok = await _apiKeyService.RevokeForUserAsync(RevokeKeyId, userId.Value,
                reason: "Revoked by user");
            // False gives a generic message; this code cannot tell why the revocation did not
            // happen.
            if (ok)
                TempData["KeyInfo"] = "API key revoked.";
            else
                TempData["KeyError"] = "Could not revoke that API key.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Portal.Profile] OnPostRevokeKeyAsync: error revoking API key");
            TempData["KeyError"] = $"Could not revoke the API key: {ex.Message}";
        }

        return RedirectToPage();
    }
}
