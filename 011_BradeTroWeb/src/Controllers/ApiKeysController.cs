/*
 * Exposes admin-only HTTP endpoints that list, create and revoke API keys, each delegating to
 * ApiKeyService and shaping its results into anonymous JSON objects. Create returns the plain-text
 * secret alongside the key metadata. List projects only stored fields such as KeyPrefix, so the
 * secret reaches the caller only at creation time. Revoke maps a false result from the service to
 * 404.
 */
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BradeTro.Web.Controllers;

/// <summary>
/// REST endpoints for managing API keys.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize(Policy = "AdminOnly")]
public class ApiKeysController : ControllerBase
{
    private readonly ApiKeyService _service;

    public ApiKeysController(ApiKeyService service)
    {
        _service = service;
    }

    /// <summary>
    /// Request body for Create; only Name is checked here, and the other fields pass through to the
    /// service unchanged apart from LifetimeDays.
    /// </summary>
    public class CreatePayload
    {
        public string Name { get; set; } = string.Empty;
        public string? Scopes { get; set; }
        public int? LifetimeDays { get; set; }
        public string? CustomerEmail { get; set; }
        public string? CustomerName { get; set; }
        public string? Company { get; set; }
    }

    public class RevokePayload
    {
        public string? Reason { get; set; }
    }

    [HttpGet]
    public async Task<ActionResult> List()
    {
        var keys = await _service.ListAsync();
        // This explicit projection limits list output to these named fields instead of serializing
        // the whole key entity.
        return Ok(keys.Select(k => new
        {
            k.Id,
            k.Name,
            k.KeyPrefix,
            k.Scopes,
            k.CreatedBy,
            k.CustomerEmail,
            k.CustomerName,
            k.Company,
            k.CreatedAt,
            k.ExpiresAt,
            k.LastUsedAt,
            k.RevokedAt,
            k.RevokedReason,
            k.IsActive
        }));
    }

    [HttpPost]
    public async Task<ActionResult> Create([FromBody] CreatePayload payload)
    {
        if (string.IsNullOrWhiteSpace(payload.Name))
        {
            return BadRequest("Name is required");
        }

        // A lifetime of 30 becomes a 30-day TimeSpan; a missing LifetimeDays passes null to the
        // service.
        TimeSpan? expires = payload.LifetimeDays.HasValue
            ? TimeSpan.FromDays(payload.LifetimeDays.Value)
            : null;

        // The signed-in identity name is recorded as the creator and may be null.
        var creator = User?.Identity?.Name;
        var result = await _service.CreateAsync(
            payload.Name,
            payload.Scopes,
            creator,
            expires,
            payload.CustomerEmail,
            payload.CustomerName,
            payload.Company);

        // Plain text secret is shown ONCE — never returned by list endpoints.
        return Ok(new
        {
            apiKey = new
            {
                result.Key.Id,
                result.Key.Name,
                result.Key.KeyPrefix,
                result.Key.Scopes,
                result.Key.CustomerEmail,
                result.Key.CustomerName,
                result.Key.Company,
                result.Key.CreatedAt,
                result.Key.ExpiresAt
            },
            secret = result.PlainTextSecret
        });
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Revoke(int id, [FromBody] RevokePayload? payload = null)
    {
        // The body is optional, so a DELETE without one revokes with a null reason.
        var ok = await _service.RevokeAsync(id, payload?.Reason);
        if (!ok) return NotFound();
        return NoContent();
    }
}
