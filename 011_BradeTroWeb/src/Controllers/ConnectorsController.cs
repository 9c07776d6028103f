/*
 * Defines two request records and an anonymous-access endpoint that lets internal services look up
 * the owner of an API key. Access is gated by a shared token from InternalServicesOptions, read
 * through IOptionsMonitor on every request, so configuration changes apply without a restart. A
 * valid key resolves to an owning user id and a display identity. Keys that fail validation and
 * keys with no owning user both yield 404.
 */
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BradeTro.Web.Controllers;

public record LocalLoginRequest(string Username, string Password);

public sealed record OidcAppContext(string DisplayName, string Domain);

[ApiController]
[Route("api/api-keys/introspect")]
[AllowAnonymous]
public class ApiKeyIntrospectionController : ControllerBase
{
    private readonly ApiKeyService _service;
    private readonly Microsoft.Extensions.Options.IOptionsMonitor<InternalServicesOptions> _options;
    private readonly ILogger<ApiKeyIntrospectionController> _logger;

    public ApiKeyIntrospectionController(
        ApiKeyService service,
        Microsoft.Extensions.Options.IOptionsMonitor<InternalServicesOptions> options,
        ILogger<ApiKeyIntrospectionController> logger)
    {
        _service = service;
        _options = options;
        _logger = logger;
    }

    public class IntrospectPayload
    {
        public string Key { get; set; } = string.Empty;
    }

    [HttpPost]
    public async Task<ActionResult> Introspect([FromBody] IntrospectPayload payload)
    {
        // Token is never logged.
        var expectedToken = _options.CurrentValue.Token;
        if (string.IsNullOrWhiteSpace(expectedToken))
        {
            // Server is not configured to serve this endpoint. 404, not 403:
            // nothing reveals whether the endpoint exists.
            return NotFound();
        }

        // Only the first header value is compared, using an ordinal, case-sensitive match against
        // the configured token.
        var presentedToken = Request.Headers["X-Internal-Service-Token"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(presentedToken)
            || !string.Equals(presentedToken, expectedToken, StringComparison.Ordinal))
        {
            _logger.LogWarning(
                "[KEY INTROSPECT] Rejected request with missing/invalid internal service token");
            return Unauthorized();
        }

        // The token check runs before payload validation, so an unauthenticated caller gets 401
        // even with an empty body.
        if (string.IsNullOrWhiteSpace(payload?.Key))
        {
            return BadRequest(new { error = "key is required" });
        }

        var apiKey = await _service.ValidateAsync(payload.Key);

        if (apiKey == null)
        {
            return NotFound();
        }

        // The property pattern both rejects null and binds the unwrapped value to userId for the
        // response.
        if (apiKey.CreatedByUserId is not { } userId)
        {
            // Key exists but is not owned by any user, so it cannot be mapped to a tenant.
            _logger.LogInformation(
                "[KEY INTROSPECT] Key '{Name}' has no owning user — not tenant-mappable",
                apiKey.Name);
            return NotFound();
        }

        // displayName falls back from a non-blank CustomerName to CustomerEmail and then to the
        // key Name; active is reported as true for any key that reaches this point.
        return Ok(new
        {
            userId,
            displayName = !string.IsNullOrWhiteSpace(apiKey.CustomerName)
                ? apiKey.CustomerName
                : (apiKey.CustomerEmail ?? apiKey.Name),
            email = apiKey.CustomerEmail,
            active = true
        });
    }
}
