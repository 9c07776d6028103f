namespace MelneVex.Platform.Services.Abstractions;

/// <summary>
/// Single source of truth for platform hostname prefixes. Functions
/// parameterize on baseDomain so the backend NEVER hardcodes the domain suffix.
///
/// - "mylan.test" (seed): the IANA-reserved suffix baked into the code default.
///   Used by tooling/tests to distinguish "the code re-introduced the seed" from
///   "the operator picked a custom domain". NEVER given a deny-list — enterprise
///   LAN domains like _lan, corp, ad etc. are all valid choices.
/// </summary>
public static class PlatformDefaults
{
    /// <summary>The platform default LAN base domain (code fallback only).</summary>
    public const string SeedBaseLanDomain = "mylan.test";

    /// <summary>DNS prefix for the MelneVex admin panel (admin.{domain}).</summary>
    public const string AdminHostname = "admin";

    /// <summary>DNS prefix for the SSO server (sso.{domain}).</summary>
    public const string SsoHostname = "sso";

    /// <summary>DNS prefix under which all client apps live (apps.{domain}).</summary>
    public const string AppsHostname = "apps";
}
