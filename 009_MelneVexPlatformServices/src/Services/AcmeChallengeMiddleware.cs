/*
 * ASP.NET Core middleware that answers ACME HTTP-01 challenge requests by returning the matching
 * on-disk file as plain text. It tries a per-host directory before the platform-wide one, and
 * passes every other request on to the next middleware.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

// Serves /.well-known/acme-challenge/{token} responses from on-disk challenge files.
//
// Lookup order:
//   (0) Host-scoped challenge file:
//       {LocalCa:DataDir}/acme/{host}/challenges/.well-known/acme-challenge/{token}
//   (1) Platform-wide challenge file:
//       {LocalCa:DataDir}/acme/challenges/.well-known/acme-challenge/{token}
public class AcmeChallengeMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<AcmeChallengeMiddleware> _logger;
    private readonly string _certDataDir;
    private readonly string _platformChallengeDir;

    public AcmeChallengeMiddleware(RequestDelegate next, ILogger<AcmeChallengeMiddleware> logger, IConfiguration configuration)
    {
        _next = next;
        _logger = logger;
        // Falls back to /data/certs when LocalCa:DataDir is not set.
        _certDataDir = configuration["LocalCa:DataDir"] ?? "/data/certs";
        _platformChallengeDir = Path.Combine(_certDataDir, "acme", "challenges", ".well-known", "acme-challenge");
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var path = context.Request.Path.Value;
        if (path != null && path.StartsWith("/.well-known/acme-challenge/"))
        {
            // The token is the last path segment. A trailing slash yields an empty token, which
            // combines to a directory path that File.Exists rejects, so the request gets a 404.
            var token = Path.GetFileName(path);
            // Host excludes the port and is trimmed and lowercased, so directory names match
            // regardless of how the request cases the host.
            var host = context.Request.Host.Host?.Trim().ToLowerInvariant();
            string? found = null;

            if (!string.IsNullOrEmpty(host))
            {
                var hostPath = Path.Combine(_certDataDir, "acme", host, "challenges", ".well-known", "acme-challenge", token);
                if (File.Exists(hostPath)) found = hostPath;
            }

            if (found is null)
            {
                var defaultPath = Path.Combine(_platformChallengeDir, token);
                if (File.Exists(defaultPath)) found = defaultPath;
            }

            if (found != null)
            {
                var content = await File.ReadAllTextAsync(found);
                context.Response.ContentType = "text/plain";
                await context.Response.WriteAsync(content);
                _logger.LogInformation("[ACME] Served challenge response for token: {Token} (host={Host})", token, host);
            }
            else
            {
                _logger.LogWarning("[ACME] Challenge file not found for token: {Token} (host={Host}, platformDir={Dir}) — serving 404", token, host, _platformChallengeDir);
                context.Response.StatusCode = 404;
            }
            // Challenge requests stop here in both cases, so later middleware never sees them; a
            // missing file returns 404 with no body.
            return;
        }
        await _next(context);
    }
}
