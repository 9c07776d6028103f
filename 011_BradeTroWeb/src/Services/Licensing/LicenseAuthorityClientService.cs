/*
 * Talks to the vendor license service over HTTP on behalf of this installation, and wraps each
 * outcome in a small result type or null. Every call reads BaseUrl first. When it is blank, the
 * call returns a not-configured result without any network traffic. Otherwise it appends a fixed
 * path to BaseUrl. The payment-info, create and redeem calls also add the X-Hub-Api-Key header
 * when a key resolves. The expected order is: CreateRequestAsync yields a RequestId,
 * GetRequestStatusAsync is polled with it, and GetLicenseFileAsync is called once the status is
 * usable.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MelneVex.Platform.Services.Services;

namespace BradeTro.Web.Services.Licensing;

/// <summary>
/// Hub-side client for the LicenseAuthority service.
/// The hub posts its InstallId to request a signed license file, reads the request
/// status and, once the request is approved, fetches the file.
/// </summary>
public class LicenseAuthorityClientService
{
    /// <summary>
    /// These keys are looked up in SystemConfigService, and a non-blank stored value takes
    /// precedence over the matching appsetting.
    /// </summary>
    public const string BaseUrlSettingKey = "LicenseAuthorityBaseUrl";
    public const string HubApiKeySettingKey = "LicenseAuthorityHubApiKey";

    private readonly HttpClient _httpClient;
    private readonly PlatformInstallIdService _installIdService;
    private readonly IConfiguration _configuration;
    private readonly SystemConfigService _systemConfig;

    public LicenseAuthorityClientService(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        PlatformInstallIdService installIdService,
        SystemConfigService systemConfig)
    {
        // All vendor calls share this single named client; each call builds its own absolute URL
        // from BaseUrl.
        _httpClient = httpClientFactory.CreateClient("LicenseAuthority");
        _configuration = configuration;
        _installIdService = installIdService;
        _systemConfig = systemConfig;
    }

    /// <summary>
    /// Base URL of the LicenseAuthority service. Resolution order:
    /// 1) stored setting `LicenseAuthorityBaseUrl`;
    /// 2) `MelneVex:LicenseAuthorityBaseUrl` appsetting fallback.
    /// </summary>
    public string? BaseUrl
    {
        get
        {
            // The setting is read again on every access, so a saved value applies to the next call
            // without a restart. Trimming the trailing slash keeps the appended "/api/..." paths
            // free of a double slash; for example " host/root/ " becomes "host/root".
            var stored = _systemConfig.GetAsync(BaseUrlSettingKey);
            if (!string.IsNullOrWhiteSpace(stored)) return stored.Trim().TrimEnd('/');

            var configured = _configuration["MelneVex:LicenseAuthorityBaseUrl"];
            if (!string.IsNullOrWhiteSpace(configured)) return configured.Trim().TrimEnd('/');
            return null;
        }
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(BaseUrl);

    /// <summary>
    /// Blank input is stored as an empty string, which the getter treats as unset, so resolution
    /// falls through to the appsetting.
    /// </summary>
    public void SaveBaseUrl(string url)
        => _systemConfig.SetAsync(BaseUrlSettingKey, string.IsNullOrWhiteSpace(url) ? "" : url.Trim());

    /// <summary>
    /// Shared secret sent as the `X-Hub-Api-Key` header. Resolution: stored setting
    /// → appsetting fallback.
    /// </summary>
    public string? HubApiKey
    {
        get
        {
            // Unlike BaseUrl, only surrounding whitespace is trimmed here, because the value is
            // sent verbatim as a header.
            var stored = _systemConfig.GetAsync(HubApiKeySettingKey);
            if (!string.IsNullOrWhiteSpace(stored)) return stored.Trim();

            var configured = _configuration["MelneVex:LicenseAuthorityHubApiKey"];
            if (!string.IsNullOrWhiteSpace(configured)) return configured.Trim();
            return null;
        }
    }

    public void SaveHubApiKey(string apiKey)
        => _systemConfig.SetAsync(HubApiKeySettingKey, string.IsNullOrWhiteSpace(apiKey) ? "" : apiKey.Trim());

    /// <summary>
    /// The install id is placed in the create and redeem request bodies; it is not sent on status
    /// or file fetches.
    /// </summary>
    public string InstallId => _installIdService.GetInstallId();
    /// <summary>
    /// A missing appsetting yields an empty string rather than null.
    /// </summary>
    public string DefaultCustomerEmail => _configuration["MelneVex:LicenseAuthorityCustomerEmail"] ?? "";
    public string DefaultProductCode => _configuration["MelneVex:LicenseAuthorityProductCode"] ?? "";

    /// <summary>
    /// Ask the vendor for the payment details (URL to pay the license fee + the note
    /// the buyer must enter). Returns null when not configured, when the endpoint answers
    /// with an error status, or when the response cannot be read.
    /// </summary>
    public virtual async Task<LicensePaymentInfo?> GetPaymentInfoAsync(CancellationToken ct = default)
    {
        var baseUrl = BaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl)) return null;

        // The request is disposed in the finally block on every path, including early returns and
        // thrown exceptions.
        var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/license-request/payment-info");
        try
        {
            var apiKey = HubApiKey;
            if (!string.IsNullOrWhiteSpace(apiKey)) request.Headers.Add("X-Hub-Api-Key", apiKey);

            var response = await _httpClient.SendAsync(request, ct);
            // An error status maps to null. Transport failures from SendAsync are not caught here
            // and propagate to the caller.
            if (!response.IsSuccessStatusCode) return null;

            try
            {
                // A body that is not valid JSON for the record is swallowed and returned as null.
                return await response.Content.ReadFromJsonAsync<LicensePaymentInfo>(cancellationToken: ct);
            }
            catch
            {
                return null;
            }
        }
        finally
        {
            request.Dispose();
        }
    }

    /// <summary>Create a license request on the vendor service and return its RequestId,
    /// or the vendor's status code and reason on failure.</summary>
    public virtual async Task<LicenseRequestCreateResult> CreateRequestAsync(
        string customerEmail,
        IReadOnlyList<RequestedProductSelection> requestedProducts,
        CancellationToken ct = default)
    {
        var baseUrl = BaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl)) return LicenseRequestCreateResult.NotConfigured();

        var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/license-request");
        string? apiKey;
        HttpResponseMessage response;
        try
        {
            apiKey = HubApiKey;
            if (!string.IsNullOrWhiteSpace(apiKey)) request.Headers.Add("X-Hub-Api-Key", apiKey);
            // Edition is cast to int so it serializes as a number. requestedProducts is enumerated
            // during serialization.
            request.Content = JsonContent.Create(new
            {
                customerEmail,
                installId = InstallId,
                // Multi-app per install: pass the selected (productCode, edition) pairs.
                requestedProducts = requestedProducts.Select(p => new { productCode = p.ProductCode, edition = (int)p.Edition }),
            });

            // Exceptions from sending propagate; only non-success statuses are turned into a
            // result.
            response = await _httpClient.SendAsync(request, ct);

            if (!response.IsSuccessStatusCode)
            {
                // Surface the vendor's real reason instead of a bare status code.
                var body = "";
                // A failed body read leaves body empty, so the reason becomes just "HTTP <code>",
                // for example "HTTP 502".
                try { body = await response.Content.ReadAsStringAsync(ct); } catch { }
                var reason = SummarizeErrorBody(body, (int)response.StatusCode);
                return new LicenseRequestCreateResult(null, (int)response.StatusCode, reason);
            }

            var result = await response.Content.ReadFromJsonAsync<CreateLicenseRequestResult>(cancellationToken: ct);
            // A 2xx response without a request id still counts as a failure, because Success is
            // derived only from RequestId.
            if (string.IsNullOrWhiteSpace(result?.RequestId)) return new LicenseRequestCreateResult(null, (int)response.StatusCode, "Vendor returned no request id");

            return LicenseRequestCreateResult.Succeeded(result.RequestId);
        }
        finally
        {
            request.Dispose();
        }
    }

    /// <summary>Poll the vendor request state. Returns null when not configured or on an error status.</summary>
    public virtual async Task<LicenseRequestStatusDto?> GetRequestStatusAsync(string requestId, CancellationToken ct = default)
    {
        var baseUrl = BaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl)) return null;

        // Escaping keeps a requestId that contains "/" or spaces inside a single path segment.
        var response = await _httpClient.GetAsync($"{baseUrl}/api/license-request/{Uri.EscapeDataString(requestId)}", ct);
        if (!response.IsSuccessStatusCode) return null;
        // Returns null as well when the body is the JSON literal null.
        return await response.Content.ReadFromJsonAsync<LicenseRequestStatusDto>(cancellationToken: ct);
    }

    /// <summary>Fetch the signed license file for an approved request.
    /// Returns null when not configured, on an error status or when no file is returned.</summary>
    public virtual async Task<string?> GetLicenseFileAsync(string requestId, CancellationToken ct = default)
    {
        var baseUrl = BaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl)) return null;

        var response = await _httpClient.GetAsync($"{baseUrl}/api/license-request/{Uri.EscapeDataString(requestId)}/license", ct);
        if (!response.IsSuccessStatusCode) return null;
        var result = await response.Content.ReadFromJsonAsync<LicenseFileResult>(cancellationToken: ct);
        // An empty or whitespace-only file is reported as absent.
        return string.IsNullOrWhiteSpace(result?.LicenseFile) ? null : result.LicenseFile;
    }

    // Converts a non-2xx response body into a short, readable reason. An HTML error page is
    // stripped to its text; other bodies are returned trimmed and capped at 400 chars.
    public static string SummarizeErrorBody(string? body, int statusCode)
    {
        if (string.IsNullOrWhiteSpace(body)) return $"HTTP {statusCode}";

        // HTML is detected only by the leading doctype or html tag after trimming; other markup is
        // returned as plain text.
        var raw = body.Trim();
        if (raw.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) ||
            raw.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
        {
            // Tags become spaces, entities are decoded, and whitespace runs are collapsed, so
            // "<html><body><h1>Not Found</h1></body></html>" reduces to "Not Found".
            var noTags = System.Text.RegularExpressions.Regex.Replace(raw, "<[^>]+>", " ");
            noTags = System.Net.WebUtility.HtmlDecode(noTags);
            noTags = System.Text.RegularExpressions.Regex.Replace(noTags, @"\s+", " ").Trim();
            if (noTags.Length > 400) noTags = noTags[..400];
            return $"the server returned an HTML page (HTTP {statusCode}) instead of its API response — " +
                   $"the configured license URL is probably wrong or the license app is not deployed. " +
                   $"Page text: \"{noTags}\"";
        }

        // Non-HTML bodies, such as a JSON error object, are passed through unchanged up to 400
        // characters.
        return raw.Length <= 400 ? raw : raw[..400];
    }

    /// <summary>
    /// Only the single field that is read is declared; any other JSON properties are ignored during
    /// deserialization.
    /// </summary>
    private sealed class CreateLicenseRequestResult
    {
        public string? RequestId { get; set; }
    }

    private sealed class LicenseFileResult
    {
        public string? LicenseFile { get; set; }
    }

    /// <summary>
    /// Redeem a vendor-issued activation code in the hub UI. On success the response body
    /// is returned as the license file. Never throws when not configured.
    /// </summary>
    public virtual async Task<LicenseRedeemResult> RedeemActivationCodeAsync(string code, string? customerEmail, CancellationToken ct = default)
    {
        var baseUrl = BaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl)) return LicenseRedeemResult.NotConfigured();

        var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/activation-code/redeem");
        string? apiKey;
        string body;
        try
        {
            apiKey = HubApiKey;
            if (!string.IsNullOrWhiteSpace(apiKey)) request.Headers.Add("X-Hub-Api-Key", apiKey);
            // A null customerEmail is still sent, as a JSON null property.
            request.Content = JsonContent.Create(new { code, installId = InstallId, customerEmail });

            var response = await _httpClient.SendAsync(request, ct);
            body = "";
            // The body is read before the status check so that both the success and failure
            // results carry it as RawBody.
            try { body = await response.Content.ReadAsStringAsync(ct); } catch { }

            if (!response.IsSuccessStatusCode)
                return new LicenseRedeemResult(false, null, (int)response.StatusCode, body);

            // On success the whole raw body is used as the license file without parsing, and the
            // same text is kept as RawBody.
            return new LicenseRedeemResult(true, body, (int)response.StatusCode, body);
        }
        finally
        {
            request.Dispose();
        }
    }
}

/// <summary>
/// Payment details returned by the vendor's <c>GET /api/license-request/payment-info</c>.
/// </summary>
public sealed record LicensePaymentInfo(string? PaymentUrl, string? Note);

/// <summary>Outcome of creating a vendor license request.</summary>
public sealed record LicenseRequestCreateResult(
    string? RequestId,
    int? VendorStatusCode = null,
    string? VendorMessage = null,
    string? PaymentUrl = null)
{
    /// <summary>
    /// Success depends only on RequestId; failure results carry the vendor's status code and
    /// message instead.
    /// </summary>
    public bool Success => !string.IsNullOrWhiteSpace(RequestId);

    public static LicenseRequestCreateResult Succeeded(string requestId) => new(requestId);

    /// <summary>
    /// VendorStatusCode stays null, which separates "no request was sent" from a vendor error
    /// status.
    /// </summary>
    public static LicenseRequestCreateResult NotConfigured() =>
        new(null, VendorMessage: "LicenseAuthority URL is not configured.");
}

/// <summary>
/// Status of a vendor license request.
/// <para>
/// <c>Status</c> may arrive either as a number or as a string such as "Issued" / "Pending";
/// <see cref="StatusValue"/> accepts both forms.
/// </para>
/// <para>
/// Status numbering: Pending = 0, Issued = 1, Activated = 2, Expired = 3, Revoked = 4,
/// Suspended = 5, Provisional = 6.
/// </para>
/// </summary>
public sealed class LicenseRequestStatusDto
{
    public string? RequestId { get; set; }
    /// <summary>
    /// Keeping the raw JsonElement lets StatusValue accept either a number or a string.
    /// </summary>
    public JsonElement Status { get; set; }
    public JsonElement RequestedEdition { get; set; }
    public string? ServerFingerprint { get; set; }
    public DateTime? ApprovedAt { get; set; }

    /// <summary>Numeric status from either the number or the string form; see the type remarks. -1 = unknown.</summary>
    public int StatusValue
    {
        get
        {
            // A number that does not fit Int32, such as 1.5, falls through to -1.
            if (Status.ValueKind == JsonValueKind.Number && Status.TryGetInt32(out var n)) return n;
            if (Status.ValueKind == JsonValueKind.String)
            {
                // Matching is trimmed and case-insensitive, so " Issued " maps to 1; any unlisted
                // word maps to -1.
                return Status.GetString()?.Trim().ToLowerInvariant() switch
                {
                    "pending" => 0,
                    "issued" => 1,
                    "activated" => 2,
                    "expired" => 3,
                    "revoked" => 4,
                    "suspended" => 5,
                    "provisional" => 6,
                    _ => -1
                };
            }
            // A null, a missing value (an Undefined element) or any other JSON kind gives -1,
            // which matches none of the flags below.
            return -1;
        }
    }

    public bool IsActivated => StatusValue == 2;

    /// <summary>
    /// A provisional license has been issued.
    /// </summary>
    public bool IsProvisional => StatusValue == 6;

    /// <summary>Either an activated or a provisional license exists — the file can be fetched.</summary>
    public bool IsUsable => StatusValue == 2 || StatusValue == 6;

    /// <summary>A terminal failure state — polling can stop and the UI should offer a fresh request.</summary>
    public bool IsTerminalFailure => StatusValue is 3 or 4 or 5; // Expired, Revoked, Suspended
}

/// <summary>Outcome of redeeming an activation code on the vendor API.</summary>
public record LicenseRedeemResult(bool Success, string? LicenseFile, int StatusCode, string? RawBody)
{
    /// <summary>
    /// A status code of 0 marks that no HTTP call was made.
    /// </summary>
    public static LicenseRedeemResult NotConfigured() =>
        new(false, null, 0, "The license server is not configured.");
}
