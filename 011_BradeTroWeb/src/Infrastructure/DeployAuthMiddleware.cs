/*
 * Protects the image deploy API (/api/deploy), whose controller carries no authorization of its
 * own: a request passes when it comes from a signed-in admin or presents a valid, unrevoked API
 * key as "Authorization: Bearer <key>" or "X-Api-Key: <key>". Anything else gets 401. Other paths
 * pass through untouched.
 */
using MelneVex.Platform.Services.Services;

namespace BradeTro.Web.Infrastructure;

/// <summary>
/// Admin or API-key gate for /api/deploy.
/// </summary>
public sealed class DeployAuthMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<DeployAuthMiddleware> _logger;

    public DeployAuthMiddleware(RequestDelegate next, ILogger<DeployAuthMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context, ApiKeyService apiKeys)
    {
        if (!context.Request.Path.StartsWithSegments("/api/deploy", StringComparison.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }

        var user = context.User;
        if (user?.Identity?.IsAuthenticated == true && (user.IsInRole("Admin") || user.IsInRole("admin")))
        {
            await _next(context);
            return;
        }

        var presented = context.Request.Headers["X-Api-Key"].FirstOrDefault();
        var authorization = context.Request.Headers.Authorization.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(presented)
            && authorization is not null
            && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            presented = authorization["Bearer ".Length..].Trim();

        if (!string.IsNullOrWhiteSpace(presented) && await apiKeys.ValidateAsync(presented.Trim()) is not null)
        {
            await _next(context);
            return;
        }

        _logger.LogWarning("[Deploy] Refused {Method} {Path}: no admin session or valid API key.",
            context.Request.Method, context.Request.Path);
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { error = "An admin session or a valid API key is required." });
    }
}
