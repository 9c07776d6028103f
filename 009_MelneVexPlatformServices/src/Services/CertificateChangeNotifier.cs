/*
 * Tells the TLS certificate selector that a stored certificate was issued, replaced or removed.
 * The certificate manager calls NotifyChanged after it saves one; KestrelCertificateSelector
 * subscribes to Changed and drops its cached certificates so the next handshake loads fresh ones.
 */
namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Singleton signal raised whenever a managed certificate changes on disk.
/// </summary>
public sealed class CertificateChangeNotifier
{
    /// <summary>Raised once per NotifyChanged call.</summary>
    public event EventHandler? Changed;

    public void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
