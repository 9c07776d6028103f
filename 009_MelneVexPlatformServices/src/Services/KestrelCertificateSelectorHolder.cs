/*
 * Exposes one selector to code outside dependency injection through a settable static property,
 * which stays null until something assigns it.
 */
namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Static holder used by Kestrel's ListenOptions.UseHttps lambda.
/// UseHttps is a synchronous API and cannot request services from DI,
/// so we keep a process-wide reference that gets set once the DI container is ready.
/// </summary>
public static class KestrelCertificateSelectorHolder
{
    public static KestrelCertificateSelector? Instance { get; set; }
}
