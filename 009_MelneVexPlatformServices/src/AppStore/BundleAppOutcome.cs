/*
 * Per-app line of a bundle import: the app id and version, whether it was imported, skipped or
 * failed, and the reason for a skip or failure.
 */
namespace MelneVex.Platform.Services.AppStore;

/// <summary>Outcome of one app of a bundle import.</summary>
public sealed record BundleAppOutcome(
    string AppId,
    string Version,
    BundleAppStatus Status,
    string? Message)
{
    /// <summary>The app's package was saved to the local store.</summary>
    public static BundleAppOutcome Imported_(string appId, string version) =>
        new(appId, version, BundleAppStatus.Imported, null);

    /// <summary>The app was deliberately left out, for the given reason.</summary>
    public static BundleAppOutcome Skipped_(string appId, string version, string reason) =>
        new(appId, version, BundleAppStatus.Skipped, reason);

    /// <summary>The app could not be imported, for the given reason.</summary>
    public static BundleAppOutcome Failed_(string appId, string version, string reason) =>
        new(appId, version, BundleAppStatus.Failed, reason);
}
