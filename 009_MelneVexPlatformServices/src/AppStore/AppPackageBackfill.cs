/*
 * Walks each app directory under the root path and uploads its current package.tar, then every
 * archive/{version}/package.tar, to the app object store. Each outcome is tallied into a
 * BackfillResult. RunAsync drives the walk and ensures the store's bucket once before any upload.
 * TryUploadOneAsync turns each package into Uploaded, Skipped or Failed and never throws, so one
 * bad package does not stop the run. The tar helpers read 512-byte tar headers to find an embedded
 * manifest.json.
 */
using System.Text.Json;
using MelneVex.Platform.Domain.Entities;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// One-time migration that brings legacy on-disk packages from
/// <c>/data/my-apps/{appId}/package.tar</c> and
/// <c>/data/my-apps/{appId}/archive/{version}/package.tar</c> into the
/// app object store.
///
/// Idempotent: packages that are already present are counted as skipped.
/// </summary>
public sealed class AppPackageBackfill
{
    private readonly IAppObjectStore _store;
    private readonly ILogger<AppPackageBackfill> _logger;
    private readonly string _rootPath;
    /// <summary>
    /// Passed as the uploader with every UploadAsync call from this class, together with the
    /// literal "backfill".
    /// </summary>
    private const string BackfillUploader = "fs-backfill";

    public AppPackageBackfill(
        IAppObjectStore store,
        ILogger<AppPackageBackfill> logger,
        string rootPath = "/data/my-apps")
    {
        _store = store;
        _logger = logger;
        _rootPath = rootPath;
    }

    /// <summary>
    /// Walk the MyApps tree and ship each package.tar to the object store.
    /// Returns a count summary so the caller can show progress without
    /// scraping logs.
    /// </summary>
    public async Task<BackfillResult> RunAsync(CancellationToken ct = default)
    {
        // A missing root returns an all-zero result without calling the store, so no bucket is
        // created.
        if (!Directory.Exists(_rootPath))
        {
            _logger.LogWarning(
                "[AppPackageBackfill] root {Path} does not exist; nothing to migrate", _rootPath);
            return new BackfillResult(0, 0, 0, 0, 0, Array.Empty<string>());
        }

        await _store.EnsureBucketAsync(ct);

        var appsScanned = 0;
        var versionsScanned = 0;
        var uploaded = 0;
        var skipped = 0;
        var failed = 0;
        var errors = new List<string>();

        // Each immediate subdirectory counts as one app. Its name is used only as a label and as
        // the expected app id to compare against the manifest.
        foreach (var appDir in Directory.EnumerateDirectories(_rootPath))
        {
            ct.ThrowIfCancellationRequested();
            appsScanned++;
            var appId = Path.GetFileName(appDir);

            // Current package first.
            try
            {
                var currentPath = Path.Combine(appDir, "package.tar");
                if (File.Exists(currentPath))
                {
                    var (outcome, ver) = await TryUploadOneAsync(
                        appDir, currentPath, appId, isCurrent: true, ct);
                    // Only packages that exist on disk are counted. A missing current package logs
                    // a warning and adds nothing to any counter.
                    versionsScanned++;
                    switch (outcome)
                    {
                        case UploadOutcome.Uploaded: uploaded++; break;
                        case UploadOutcome.Skipped: skipped++; break;
                        case UploadOutcome.Failed: failed++; errors.Add($"{appId}/current: upload failed"); break;
                    }
                }
                else
                {
                    _logger.LogWarning(
                        "[AppPackageBackfill] {App}: no package.tar at {Path}; skipping current",
                        appId, currentPath);
                }

                // Then every archived version.
                var archiveRoot = Path.Combine(appDir, "archive");
                // With no archive folder this moves straight on to the next app.
                if (!Directory.Exists(archiveRoot)) continue;
                foreach (var verDir in Directory.EnumerateDirectories(archiveRoot))
                {
                    ct.ThrowIfCancellationRequested();
                    var verPath = Path.Combine(verDir, "package.tar");
                    // Version folders without a package.tar are skipped silently and are not
                    // counted.
                    if (!File.Exists(verPath)) continue;
                    versionsScanned++;
                    var (outcome, version) = await TryUploadOneAsync(appDir, verPath, appId, false, ct);
                    switch (outcome)
                    {
                        case UploadOutcome.Uploaded: uploaded++; break;
                        case UploadOutcome.Skipped: skipped++; break;
                        case UploadOutcome.Failed:
                            failed++;
                            // The label uses the version folder name, for example
                            // "myapp/archive/1.2.0: upload failed".
                            errors.Add($"{appId}/archive/{Path.GetFileName(verDir)}: upload failed");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached by errors outside TryUploadOneAsync, such as directory enumeration
                // failures. It also catches a cancellation raised in the archive loop, which
                // counts as one failure, and the check at the top of the next app then ends the
                // run.
                _logger.LogError(ex, "[AppPackageBackfill] failed for {App}", appId);
                failed++;
                errors.Add($"{appId}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        var result = new BackfillResult(appsScanned, versionsScanned, uploaded, skipped, failed, errors);
        _logger.LogInformation(
            "[AppPackageBackfill] done: apps={Apps} versions={Versions} uploaded={Uploaded} skipped={Skipped} failed={Failed}",
            appsScanned, versionsScanned, uploaded, skipped, failed);
        return result;
    }

    /// <summary>
    /// Reads the whole file into memory and hands it to the store. It returns the stored package's
    /// version on success. An existing version maps to Skipped. Any other exception, cancellation
    /// included, is logged and mapped to Failed, so callers never see a throw.
    /// </summary>
    private async Task<(UploadOutcome outcome, string version)> TryUploadOneAsync(
        string appDir, string packagePath, string forAppId, bool isCurrent, CancellationToken ct)
    {
        try
        {
            // Read the package.tar into memory and hand it to the store.
            var tarBytes = await File.ReadAllBytesAsync(packagePath, ct);
            await using var ms = new MemoryStream(tarBytes);

            var package = await _store.UploadAsync(ms, BackfillUploader, "backfill", ct);

            // The manifest wins over the directory name.
            if (package.AppId != forAppId)
            {
                // The upload has already finished here, so a mismatch only logs a warning and the
                // result still counts as Uploaded.
                _logger.LogWarning(
                    "[AppPackageBackfill] manifest appId {Manifest} differs from dir {Dir}; using manifest",
                    package.AppId, forAppId);
            }

            return (UploadOutcome.Uploaded, package.Version);
        }
        catch (AppVersionAlreadyExistsException)
        {
            // Idempotent re-run.
            _logger.LogDebug("[AppPackageBackfill] {App} v{Version} already present; skipping",
                forAppId, "unknown");
            // The version is reported as "unknown" because it is not read from the exception or
            // the tar on this path.
            return (UploadOutcome.Skipped, "unknown");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[AppPackageBackfill] failed to upload {Path}", packagePath);
            return (UploadOutcome.Failed, "unknown");
        }
    }

    /// <summary>
    /// Reads the embedded <c>manifest.json</c> out of package.tar.
    /// </summary>
    private static JsonDocument? TryReadManifestFromTar(byte[] tarBytes)
    {
        // Treats each 512-byte block as a header: the name is at offset 0 (100 bytes) and the
        // octal size at offset 124 (12 bytes). It returns null on a short read, on the all-zero
        // end block, or on any exception, including malformed JSON. If a size field does not
        // parse, the next block is read as a header without skipping any data.
        try
        {
            using var msTemp = new MemoryStream(tarBytes);
            var header = new byte[512];
            while (true)
            {
                var read = msTemp.Read(header, 0, 512);
                if (read < 512) return null;
                if (header.All(b => b == 0)) return null;
                var name = ExtractTarString(header, 0, 100);
                var sizeOctal = ExtractTarString(header, 124, 12);
                if (TryParseOctal(sizeOctal.Trim(), out var size))
                {
                    var data = new byte[size];
                    if (size > 0) msTemp.ReadExactly(data);
                    // Entry data is padded to a multiple of 512. For example, size 1000 leaves
                    // remainder 488, so pad is 24 and the entry occupies 1024 bytes.
                    var pad = (int)(size % 512 == 0 ? 0 : 512 - (size % 512));
                    if (pad > 0) msTemp.Read(new byte[pad], 0, pad);
                    if (name == "manifest.json") return JsonDocument.Parse(data);
                }
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts only the digits 0 to 7, and the caller trims spaces first. An empty string or any
    /// other character returns false. For example, "1750" gives 1*512 + 7*64 + 5*8 + 0 = 1000.
    /// </summary>
    private static bool TryParseOctal(string text, out long value)
    {
        value = 0;
        if (text.Length == 0) return false;
        foreach (var ch in text)
        {
            if (ch < '0' || ch > '7') return false;
            value = value * 8 + (ch - '0');
        }
        return true;
    }

    /// <summary>
    /// Copies the field and cuts it at the first NUL byte. If there is no NUL, the full field
    /// length is kept. The kept bytes are decoded as UTF-8.
    /// </summary>
    private static string ExtractTarString(byte[] header, int offset, int length)
    {
        var buf = new byte[length];
        Array.Copy(header, offset, buf, 0, length);
        var nullAt = Array.IndexOf(buf, (byte)0);
        var trimmed = nullAt < 0 ? length : nullAt;
        return System.Text.Encoding.UTF8.GetString(buf, 0, trimmed);
    }

    /// <summary>
    /// Failed also counts whole-app exceptions that are not tied to one scanned package, so
    /// Uploaded + Skipped + Failed can exceed VersionsScanned.
    /// </summary>
    public sealed record BackfillResult(
        int AppsScanned,
        int VersionsScanned,
        int Uploaded,
        int Skipped,
        int Failed,
        IReadOnlyList<string> Errors);

    private enum UploadOutcome { Uploaded, Skipped, Failed }
}
