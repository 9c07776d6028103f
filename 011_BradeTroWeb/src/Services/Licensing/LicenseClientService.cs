/*
 * Calls the local license agent over HTTP to read the license state, activate a key or deactivate.
 * A non-success status is reported as null or false, while transport and JSON errors propagate to
 * the caller. Each call builds an absolute URL from the configured agent base.
 */
using System.Net.Http.Json;

namespace BradeTro.Web.Services.Licensing;

/// <summary>
/// Service to communicate with the license agent on port 5001
/// </summary>
public class LicenseClientService
{
    private readonly HttpClient _httpClient;
    private readonly string _agentUrl;

    public LicenseClientService(IHttpClientFactory httpClientFactory, IConfiguration configuration)
    {
        _httpClient = httpClientFactory.CreateClient("Agent");
        // The agent address falls back to localhost port 5001 and is used verbatim as the URL
        // prefix.
        _agentUrl = configuration["Agent:Url"] ?? "http://localhost:5001";
    }

    public virtual async Task<MelneVex.Licensing.Models.LicenseState?> GetLicenseStateAsync()
    {
        var response = await _httpClient.GetAsync($"{_agentUrl}/api/license/state");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<MelneVex.Licensing.Models.LicenseState>();
        }
        return null;
    }

    public virtual async Task<bool> ActivateLicenseAsync(string licenseKey)
    {
        var response = await _httpClient.PostAsJsonAsync($"{_agentUrl}/api/license/activate",
            new { licenseKey });
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<ActivateResult>();
            // A success status with a null body, or a body that omits Success, yields false.
            return result?.Success ?? false;
        }
        return false;
    }

    public virtual async Task<bool> DeactivateLicenseAsync()
    {
        // Deactivation sends no body; only the response's Success flag decides the result.
        var response = await _httpClient.PostAsync($"{_agentUrl}/api/license/deactivate", null);
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<ActivateResult>();
            return result?.Success ?? false;
        }
        return false;
    }

    /// <summary>
    /// This one shape is used to read both the activate and the deactivate responses.
    /// </summary>
    private class ActivateResult { public bool Success { get; set; } }
}
