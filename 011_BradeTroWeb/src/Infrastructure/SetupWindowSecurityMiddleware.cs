/*
 * Once the first-run setup window has expired without setup being completed, refuses requests
 * that address the server by raw IP address, since host restrictions can only be applied at
 * start. The setup wizard, its framework assets and /health stay reachable whatever the host, so
 * setup can still be finished. While the window is open, or after setup, nothing is refused.
 */
using System.Net;
using MelneVex.Platform.Services.Services;

namespace BradeTro.Web.Infrastructure;

/// <summary>
/// Raw-IP refusal after the setup window expired.
/// </summary>
public sealed class SetupWindowSecurityMiddleware
{
    private static readonly string[] AlwaysAllowed =
        ["/setup", "/api/setup", "/health", "/_blazor", "/_framework", "/_content", "/css", "/js"];

    private readonly RequestDelegate _next;
    private readonly SetupModeService _setupMode;
    private readonly ILogger<SetupWindowSecurityMiddleware> _logger;

    public SetupWindowSecurityMiddleware(RequestDelegate next, SetupModeService setupMode, ILogger<SetupWindowSecurityMiddleware> logger)
    {
        _next = next;
        _setupMode = setupMode;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (!_setupMode.HasWindowExpired
            || !IPAddress.TryParse(context.Request.Host.Host, out _)
            || AlwaysAllowed.Any(p => context.Request.Path.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase)))
        {
            await _next(context);
            return;
        }

        _logger.LogWarning("[Setup] Setup window expired; refused raw-IP request {Host}{Path}.",
            context.Request.Host.Value, context.Request.Path);
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.WriteAsync(
            "The setup window has expired. Use the platform host name, complete setup at /setup, or restart the service to open a new window.");
    }
}
