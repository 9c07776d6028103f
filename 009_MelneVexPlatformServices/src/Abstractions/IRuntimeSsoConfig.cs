/*
 * Contract exposing the single-sign-on authority, cookie domain and admin URL for the current LAN
 * domain.
 */
namespace MelneVex.Platform.Services.Abstractions;

/// <summary>
/// SSO URL provider that computes Authority, CookieDomain, and Admin URL
/// from the current LAN domain.
/// </summary>
public interface IRuntimeSsoConfig
{
    string Authority { get; }

    string CookieDomain { get; }

    string AdminUrl { get; }
}
