/*
 * Lets any signed-in user list, create and revoke their own API keys over HTTP. Every action first
 * reads the caller's user id from the NameIdentifier claim and answers 401 when it is missing or
 * not a GUID, so each ApiKeyService call is tied to that id. Create is the only response that
 * carries the plaintext secret. List returns key metadata such as the prefix, with no secret
 * field.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MelneVex.Platform.Services.Services;
using MelneVex.Platform.Domain.Entities;
using System.Security.Claims;

namespace BradeTro.Web.Controllers;

[ApiController]
[Route("api/portal/apikeys")]
[Authorize]
public class PortalApiKeysController : ControllerBase
{
    private readonly ApiKeyService _service;

    public PortalApiKeysController(ApiKeyService service)
    {
        _service = service;
    }

    /// <summary>
    /// Yields null instead of throwing when the claim is absent or unparsable; each action turns
    /// that null into 401.
    /// </summary>
    private Guid? CurrentUserId =>
        Guid.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;

    public class CreatePayload
    {
        public string Name { get; set; } = string.Empty;
        public string? Scopes { get; set; }
        public int? LifetimeDays { get; set; }
    }

    [HttpGet]
    public async Task<ActionResult> List()
    {
        if (CurrentUserId is not { } uid) return Unauthorized();
        // Passes includeRevoked false, so the service is asked only for this user's non-revoked
        // keys.
        var keys = await _service.ListForUserAsync(uid, includeRevoked: false);
        return Ok(keys.Select(k => new
        {
            k.Id,
            k.Name,
            k.KeyPrefix,
            k.Scopes,
            k.CreatedAt,
            k.ExpiresAt,
            k.LastUsedAt,
            k.RevokedAt,
            k.RevokedReason,
            IsActive = k.IsActive
        }));
    }

    [HttpPost]
    public async Task<ActionResult> Create([FromBody] CreatePayload payload)
    {
        if (CurrentUserId is not { } uid) return Unauthorized();
        if (string.IsNullOrWhiteSpace(payload.Name)) return BadRequest("Name is required");
        // A LifetimeDays of 90 becomes TimeSpan.FromDays(90); when it is omitted, expiresIn stays
        // null and no lifetime is passed.
        var expiresIn = payload.LifetimeDays is { } d ? TimeSpan.FromDays(d) : (TimeSpan?)null;
        var email = User.FindFirstValue("email") ?? "";
        // createdBy falls back from the identity's name to the "email" claim, and then to an
        // empty string.
        var name = User.Identity?.Name ?? email;
        // The key prefix is the user-key prefix, which ValidateAsync accepts beside the default.
        var result = await _service.CreateAsync(
            name: payload.Name,
            scopes: payload.Scopes,
            createdBy: name,
            lifetime: expiresIn,
            createdByUserId: uid,
            keyPrefix: "ahcc_live_");
        return Ok(new
        {
            key = new
            {
                result.Key.Id,
                result.Key.Name,
                result.Key.KeyPrefix,
                result.Key.Scopes,
                result.Key.CreatedAt,
                result.Key.ExpiresAt
            },
            secret = result.PlainTextSecret
        });
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Revoke(int id)
    {
        if (CurrentUserId is not { } uid) return Unauthorized();
        // Both the key id and the caller's id go to the service, and any false result becomes 404.
        var ok = await _service.RevokeForUserAsync(id, uid, "Revoked by user");
        if (!ok) return NotFound();
        return NoContent();
    }
}
