/*
 * Contract for writing all managed apps into one bundle stream and reading such a stream back to
 * install them, returning a per-app import result.
 */
namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Exports managed apps for backup or transfer between instances, and imports
/// such bundles to (re-)install apps.
/// </summary>
public interface IAppBundleService
{
    Task ExportAsync(Stream output, CancellationToken ct = default);

    Task<BundleImportResult> ImportAsync(Stream input, CancellationToken ct = default);
}
