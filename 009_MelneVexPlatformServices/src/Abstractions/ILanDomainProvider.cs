/*
 * Contract for reading the current LAN domain and the admin and app URLs built from it, with an
 * event raised when the domain changes.
 */
namespace MelneVex.Platform.Services.Abstractions;

/// <summary>
/// Abstracts LAN domain resolution. In tests it can be substituted with a
/// fake returning a fixed value.
/// </summary>
public interface ILanDomainProvider
{
    string CurrentDomain { get; }

    string AdminHostname { get; }

    string AdminUrl { get; }

    string GetAppUrl(string subdomain);

    event Action? DomainChanged;
}
