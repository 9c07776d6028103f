/*
 * Feature gates that handlers call before premium work. Each reads one flag on LicenseService and
 * returns either a 403 JSON result pointing to /license, or null. A null return means the caller
 * may proceed, so handlers must test for non-null and return that result themselves.
 */
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Http;

namespace MelneVex.Platform.Services.Endpoints;

/// <summary>
/// Guards that check license before allowing access to premium features.
/// </summary>
public static class LicenseEnforcement
{
    /// <summary>Returns Forbidden result if license doesn't allow the feature, null if allowed.</summary>
    public static IResult? RequireBusinessPro(LicenseService license)
    {
        if (!license.IsBusinessProOrHigher)
            return Results.Json(new { error = "This feature requires Business Pro edition", upgradeUrl = "/license" }, statusCode: 403);
        return null;
    }

    public static IResult? RequireEnterprise(LicenseService license)
    {
        // Enterprise access is decided here by the IsAuditLogAllowed flag.
        if (!license.IsAuditLogAllowed)
            return Results.Json(new { error = "This feature requires Enterprise edition", upgradeUrl = "/license" }, statusCode: 403);
        return null;
    }

    /// <summary>Guard for premium apps — open-source users get free access, premium users need Business Pro.</summary>
    public static IResult? RequirePremiumApp(LicenseService license)
    {
        // Only IsPremiumAppsAllowed is checked, so callers choose which apps go through this
        // guard.
        if (!license.IsPremiumAppsAllowed)
            return Results.Json(new { error = "This premium app requires Business Pro edition. Open-source apps are always free.", upgradeUrl = "/license" }, statusCode: 403);
        return null;
    }
}
