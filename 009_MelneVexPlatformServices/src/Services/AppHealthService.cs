/*
 * Runs HTTP GET health checks against app URLs and turns each outcome into a result with status
 * code, latency, health flag and detail. One HttpClient is built in the constructor with a 10
 * second timeout and no redirect following, and is reused for every check. When the platform root
 * CA file exists, TLS validation also accepts certificates that chain to that root; otherwise the
 * system trust store alone decides. Empty URLs, timeouts, connection errors and other exceptions
 * all come back as unhealthy or unknown results instead of being thrown.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Health check result for an app endpoint.
/// </summary>
public sealed class HealthCheckResult
{
    public int StatusCode { get; set; }
    public long LatencyMs { get; set; }
    public bool Healthy { get; set; }
    public DateTime CheckedAt { get; set; }
    public string? Detail { get; set; }

    /// <summary>No URL configured or check not possible.</summary>
    public static HealthCheckResult Unknown(string reason) => new()
    {
        StatusCode = 0, LatencyMs = 0, Healthy = false,
        CheckedAt = DateTime.UtcNow, Detail = reason
    };

    /// <summary>App endpoint is unreachable or returned an error.</summary>
    public static HealthCheckResult Unhealthy(string reason) => new()
    {
        StatusCode = 0, LatencyMs = 0, Healthy = false,
        CheckedAt = DateTime.UtcNow, Detail = reason
    };
}

/// <summary>
/// Performs HTTP health checks against deployed app endpoints.
/// </summary>
public sealed class AppHealthService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<AppHealthService> _logger;

    public AppHealthService(IConfiguration config, ILogger<AppHealthService> logger)
    {
        _logger = logger;

        // Falls back to /data/certs when the LocalCa:DataDir setting is absent.
        var certDir = config["LocalCa:DataDir"] ?? "/data/certs";
        var rootCaPath = Path.Combine(certDir, "root-ca.crt");

        // Redirects are not followed, so a 3xx reply is what gets reported, and since
        // IsSuccessStatusCode only covers 2xx, a redirecting app counts as unhealthy.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };

        // The file is checked only once, here; a root CA installed after construction is not
        // picked up until a new instance is created.
        if (File.Exists(rootCaPath))
        {
            var rootCa = X509CertificateLoader.LoadCertificateFromFile(rootCaPath);
            handler.ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
            {
                // Certificates the system store already accepts pass straight through without any
                // custom checks.
                if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                    return true;

                // Check if chain contains our root CA
                if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors &&
                    chain != null)
                {
                    // A chain error is accepted when any element of the built chain has the same
                    // thumbprint as the loaded root CA.
                    foreach (var element in chain.ChainElements)
                    {
                        if (element.Certificate.Thumbprint == rootCa.Thumbprint &&
                            Array.TrueForAll(chain.ChainStatus, s => s.Status == X509ChainStatusFlags.UntrustedRoot))
                            return true;
                    }
                }

                // Fallback: manual chain build with root CA in trust store
                if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
                {
                    // Builds a second chain that trusts only the platform root with revocation
                    // checks off; any exception while doing so is swallowed and the certificate is
                    // rejected below.
                    try
                    {
                        using var testChain = new X509Chain();
                        testChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        testChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                        testChain.ChainPolicy.CustomTrustStore.Add(rootCa);
                        if (testChain.Build(new X509Certificate2(cert)))
                            return true;
                    }
                    catch { /* fall through */ }
                }

                // Only reached when every acceptance path above failed, so each rejected handshake
                // logs one warning with the policy error flags.
                _logger.LogWarning("Health check SSL validation failed: {Errors}", sslPolicyErrors);
                return false;
            };
        }
        else
        {
            _logger.LogWarning("Root CA not found at {Path}. Health checks will use system trust store. Install the platform root CA to fix this.", rootCaPath);
        }

        // The 10 second timeout matches the text used in the timeout result below; changing one
        // means changing the other.
        _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// Checks an HTTP endpoint and returns the result.
    /// Uses the platform root CA to validate app TLS certs
    /// so HTTPS endpoints report accurate healthy/unhealthy.
    /// </summary>
    public async Task<HealthCheckResult> CheckAsync(string url)
    {
        // Null or empty URLs give an Unknown result, which differs from Unhealthy only in meaning,
        // since both set the same field values.
        if (string.IsNullOrEmpty(url))
            return HealthCheckResult.Unknown("No URL configured");

        try
        {
            var sw = Stopwatch.StartNew();
            // GetAsync by default reads the whole response body before returning, so the measured
            // latency includes the download.
            var response = await _httpClient.GetAsync(url);
            sw.Stop();

            // For example, a 503 reply gives StatusCode 503 and Healthy false, while a 200 gives
            // Healthy true with its measured latency.
            return new HealthCheckResult
            {
                StatusCode = (int)response.StatusCode,
                LatencyMs = sw.ElapsedMilliseconds,
                Healthy = response.IsSuccessStatusCode,
                CheckedAt = DateTime.UtcNow,
                Detail = response.StatusCode.ToString()
            };
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its own timeout as a TaskCanceledException, so this branch covers
            // requests that exceeded 10 seconds.
            return HealthCheckResult.Unhealthy("Request timed out (10s)");
        }
        catch (HttpRequestException ex)
        {
            return HealthCheckResult.Unhealthy($"Connection failed: {ex.Message}");
        }
        catch (Exception ex)
        {
            // Only unexpected exception types are logged; timeouts and connection failures are
            // returned silently.
            _logger.LogWarning(ex, "Health check failed for {Url}", url);
            return HealthCheckResult.Unhealthy($"Check failed: {ex.Message}");
        }
    }
}
