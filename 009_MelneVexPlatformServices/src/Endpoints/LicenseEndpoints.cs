/*
 * Exposes licence operations over HTTP. Each handler passes straight through to LicenseService or
 * ILicenseTierResolver, which are resolved per request. Reads (state, per-app status) return the
 * service result unchanged, and writes (activate, deactivate) wrap the outcome in a small success
 * object. Input is checked in the handler before any service call, so blank values never reach the
 * services.
 */
using MelneVex.Licensing.Providers;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MelneVex.Platform.Services.Endpoints;

/// <summary>
/// Extended license management endpoints.
/// </summary>
public static class LicenseEndpoints
{
    public static IEndpointRouteBuilder MapLicenseEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/license/state", async (LicenseService licenseService) =>
        {
            var state = await licenseService.GetLicenseStateAsync();
            return Results.Ok(state);
        });

        app.MapGet("/infra/license/status", async (string? app_id, ILicenseTierResolver tierResolver, CancellationToken ct) =>
        {
            // A missing app_id becomes an empty string before trimming, so absent, empty and
            // whitespace-only values all get 400.
            var appId = (app_id ?? "").Trim();
            if (string.IsNullOrEmpty(appId))
                return Results.BadRequest(new { error = "app_id query parameter is required" });

            var status = await tierResolver.GetAppStatusAsync(appId, ct);
            return Results.Ok(status);
        });

        app.MapPost("/api/license/activate", async (LicenseActivateRequest req, LicenseService licenseService) =>
        {
            // Whitespace-only keys stop here; since LicenseKey defaults to an empty string, a body
            // without that property also gets 400.
            if (string.IsNullOrWhiteSpace(req.LicenseKey))
                return Results.BadRequest(new { error = "LicenseKey is required" });

            var success = await licenseService.ActivateLicenseAsync(req.LicenseKey);

            // A false result from the service is reported as 400, with success false beside the
            // error text.
            return success
                ? Results.Ok(new { success = true })
                : Results.BadRequest(new { success = false, error = "Invalid or expired license key" });
        }).RequireRateLimiting("AuthPolicy");

        app.MapPost("/api/license/deactivate", async (LicenseService licenseService) =>
        {
            // Always answers success, because this call returns no value to check.
            await licenseService.DeactivateLicenseAsync();
            return Results.Ok(new { success = true });
        });

        return app;
    }
}

public class LicenseActivateRequest
{
    public string LicenseKey { get; set; } = "";
}
