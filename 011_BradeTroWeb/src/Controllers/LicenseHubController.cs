/*
 * Resolves the customer behind an API key for service callers, without authentication or
 * antiforgery checks. The trimmed key is validated through ApiKeyService. Keys that fail
 * validation and keys that lack a customer email both return 401.
 */
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BradeTro.Web.Controllers;

/// <summary>
/// Internal service-to-service endpoint for LicenseHub: resolves which customer
/// an API key belongs to, through the key store directly.
/// </summary>
[ApiController]
[IgnoreAntiforgeryToken]
[Route("api/license-hub")]
public class LicenseHubController : ControllerBase
{
    private readonly ApiKeyService _apiKeyService;

    public LicenseHubController(ApiKeyService apiKeyService)
    {
        _apiKeyService = apiKeyService;
    }

    public sealed class ResolveCustomerRequest
    {
        public string ApiKey { get; set; } = string.Empty;
    }

    [HttpPost("customer")]
    [AllowAnonymous]
    public async Task<IActionResult> ResolveCustomer([FromBody] ResolveCustomerRequest request)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.ApiKey))
        {
            return Unauthorized(new { error = "missing API key" });
        }

        // Trimming lets keys with stray surrounding whitespace still match.
        var apiKey = await _apiKeyService.ValidateAsync(request.ApiKey.Trim());
        if (apiKey == null || string.IsNullOrWhiteSpace(apiKey.CustomerEmail))
        {
            return Unauthorized(new { error = "invalid or customer-unbound API key" });
        }

        // customerId is the owning user id in hyphenated GUID form when present, otherwise the
        // customer email; a missing name or company becomes an empty string.
        return Ok(new
        {
            email = apiKey.CustomerEmail,
            name = apiKey.CustomerName ?? "",
            company = apiKey.Company ?? "",
            customerId = apiKey.CreatedByUserId?.ToString("D") ?? apiKey.CustomerEmail
        });
    }
}
