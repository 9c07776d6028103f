/*
 * Exports every app in the local package store as a gzip-compressed tar bundle and imports such
 * bundles back. Export repacks each app directory into an in-memory inner tar and hashes it with
 * SHA-256. It then writes manifest.json, checksums.txt and the package tars, in that order,
 * through one GZipStream. Import buffers the whole input, decompresses it and reads every tar
 * entry into a name-keyed dictionary. It then walks the manifest's app list, matching entries by
 * filename and hash before handing each to the package store's save path. Both directions share
 * the hand-written USTAR writer and reader below, so what one side writes and the other expects
 * must stay in step.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Producer + consumer of the native app bundle format.
///
/// Bundle layout — single gzipped POSIX tar:
/// <code>
/// manifest.json       (BundleManifest, version 1)
/// checksums.txt       ("&lt;sha256-hex&gt;  packages/&lt;filename&gt;" one per line)
/// packages/&lt;id&gt;-vX.Y.Z.tar   (one Gate-1 tar per app in the local PackageStore)
/// </code>
///
/// Export side repacks loose app directories (the layout PackageStore uses by
/// default — definition.json + all other files, no package.tar wrapper) into
/// the canonical Gate-1 tar bytes, hashes them, and packages everything.
///
/// Import side verifies the manifest+sha256 against each package entry
/// and calls <see cref="AppPackageStore.SavePackageFromStreamAsync"/> so the
/// normal Gate-2 + catalog + event-publish path runs unchanged.
///
/// Why we hand-roll the tar reader/writer instead of pulling in
/// System.Formats.Tar: the repackage step needs exact byte counts per entry,
/// the import step needs to read entries sequentially, and the rest of the
/// dependency surface (USTAR header constants, checksum, octal size encoding)
/// is small enough that doing it inline keeps the interop story readable.
/// </summary>
public sealed class AppBundleService : IAppBundleService
{
    /// <summary>
    /// Source of the app list on export and of existing app ids on import, and the save target for
    /// each imported package.
    /// </summary>
    private readonly AppPackageStore _packageStore;
    private readonly ILogger<AppBundleService> _logger;
    /// <summary>
    /// Recorded in every exported manifest as the exporting instance; set once in the constructor.
    /// </summary>
    private readonly string _instanceName;

    /// <summary>
    /// Written into every exported manifest; import rejects any manifest whose version differs, so
    /// a layout change means bumping this.
    /// </summary>
    private const int CurrentFormatVersion = 1;
    /// <summary>
    /// Size of a tar header and the unit content is padded to; every offset and padding calculation
    /// below depends on it.
    /// </summary>
    private const int TarBlockSize = 512;

    public AppBundleService(
        AppPackageStore packageStore,
        ILogger<AppBundleService> logger)
    {
        _packageStore = packageStore;
        _logger = logger;
        // The environment variable wins; otherwise the machine name is used, with a fixed literal
        // as the last fallback.
        _instanceName = Environment.GetEnvironmentVariable("MELNEVEX_INSTANCE_NAME") ?? Environment.MachineName ?? "apphubcc";
    }

    // ---------------------------------------------------------------- Export

    public async Task ExportAsync(Stream output, CancellationToken ct = default)
    {
        // The store is listed once, so the export covers exactly the apps returned at this moment.
        var localApps = _packageStore.List();
        // An empty store is an error rather than an empty bundle, so callers never receive a
        // bundle with no apps.
        if (localApps.Count == 0)
        {
            throw new InvalidOperationException(
                "No apps in the local store to export. Upload at least one package on /admin/apps before exporting a bundle.");
        }

        // ExportedAt uses the round-trip "o" format in UTC; Apps is filled only with apps that
        // were repacked successfully.
        var manifest = new BundleManifest
        {
            FormatVersion = CurrentFormatVersion,
            ExportedAt = DateTimeOffset.UtcNow.ToString("o"),
            ExportedFromInstance = _instanceName,
            Apps = new List<BundleAppEntry>(),
        };

        // One line per packaged app, in the same order as manifest.Apps: lowercase hash, two
        // spaces, entry path.
        var checksums = new StringBuilder();

        // Pre-build every package's tar bytes so we can write the manifest
        // (which references their sizes + sha256) BEFORE the package bodies.
        var packageBlobs = new List<(BundleAppEntry Entry, byte[] Bytes)>();
        foreach (var def in localApps)
        {
            ct.ThrowIfCancellationRequested();

            // An app without an id or version can't produce a filename or be matched on import, so
            // it is logged and left out instead of failing the export.
            if (def.Manifest is null || string.IsNullOrWhiteSpace(def.Manifest.AppId) || string.IsNullOrWhiteSpace(def.Manifest.Version))
            {
                _logger.LogWarning("[AppBundleService] Skipping app with missing manifest fields: {Dir}", def.AppDir);
                continue;
            }

            // A null byte array signals a missing or empty directory; the error text only goes to
            // the log.
            var (bytes, error) = await RepackAppDirAsync(def.AppDir, ct);
            if (bytes is null)
            {
                _logger.LogWarning("[AppBundleService] App {Id} v{Version}: cannot repack from {Dir}: {Error}; skipping",
                    def.Manifest.AppId, def.Manifest.Version, def.AppDir, error);
                continue;
            }

            // Lowercase hex SHA-256 of the inner tar; import recomputes the same form and compares
            // it case-insensitively.
            var sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            // Both parts are sanitized, so id "my app" with version "1.0/2" gives
            // "my_app-1.0_2.tar".
            var filename = $"{SanitizeForFilename(def.Manifest.AppId)}-{SanitizeForFilename(def.Manifest.Version)}.tar";
            // SizeBytes is the uncompressed inner tar length, the same count the tar header for
            // this entry will carry.
            var entry = new BundleAppEntry
            {
                AppId = def.Manifest.AppId,
                Version = def.Manifest.Version,
                Filename = filename,
                Sha256 = sha256,
                SizeBytes = bytes.Length,
            };
            manifest.Apps.Add(entry);
            packageBlobs.Add((entry, bytes));
            checksums.AppendLine($"{sha256}  packages/{filename}");
        }

        // Reached when every listed app was skipped above, for missing fields or an unreadable
        // directory.
        if (manifest.Apps.Count == 0)
        {
            throw new InvalidOperationException(
                "Bundle export found apps in the local store but none had a readable extracted directory on disk. " +
                "Re-upload the affected apps on /admin/apps before exporting.");
        }

        _logger.LogInformation("[AppBundleService] Exporting bundle with {Count} app(s) ({Bytes} bytes raw)",
            manifest.Apps.Count, manifest.Apps.Sum(a => a.SizeBytes));

        // leaveOpen keeps the caller's stream usable after the gzip stream is disposed; the caller
        // still owns output.
        using var gz = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true);

        // Entry 1: manifest.json — written first so import-side parsers can
        // read the format version before any package bytes.
        await WriteTarEntryAsync(gz, "manifest.json",
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }), ct);

        // Entry 2: checksums.txt — same hashes that are inside the manifest,
        // but in a flat format importers can grep without parsing JSON.
        await WriteTarEntryAsync(gz, "checksums.txt", checksums.ToString(), ct);

        // Entry 3..N: one Gate-1 tar per app.
        foreach (var (entry, bytes) in packageBlobs)
        {
            ct.ThrowIfCancellationRequested();
            // Entries follow manifest order, and the packages/ prefix matches both the checksums
            // lines and the name import looks up.
            await WriteTarEntryAsync(gz, $"packages/{entry.Filename}", bytes, ct);
        }

        // Two trailing zero blocks (1024 bytes) — POSIX tar's end-of-archive marker.
        var trailer = new byte[TarBlockSize * 2];
        // Written straight after the last entry, so a reader stops at the first of these blocks.
        await gz.WriteAsync(trailer, ct);

        // Disposing here writes the remaining compressed data and gzip footer into output before
        // the completion log and before the method returns.
        await gz.DisposeAsync();
        _logger.LogInformation("[AppBundleService] Bundle export complete: {Count} app(s)", manifest.Apps.Count);
    }

    /// <summary>
    /// Tars a loose app directory on the fly into in-memory bytes. Skips
    /// definition.json + package.tar (both would be ambiguous when the
    /// bundle assembler re-wraps). Files are added in deterministic order
    /// so the same source produces the same SHA256 across re-exports.
    /// </summary>
    private static async Task<(byte[]? Bytes, string? Error)> RepackAppDirAsync(string appDir, CancellationToken ct)
    {
        // Returns an error tuple instead of throwing, so one broken app only skips that app in
        // ExportAsync.
        if (string.IsNullOrEmpty(appDir) || !Directory.Exists(appDir))
        {
            return (null, $"app directory does not exist: '{appDir}'");
        }

        var files = new List<(string FullPath, string EntryName)>();
        // Only top-level files are taken; subdirectories are not enumerated, so nested content is
        // not part of the inner tar.
        foreach (var file in Directory.EnumerateFiles(appDir))
        {
            var name = Path.GetFileName(file);
            // Skip the wrapper that the admin upload path used so the
            // bundle entry holds exactly the app code, nothing else.
            if (name.Equals("definition.json", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("package.tar", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Entry names are bare file names with no directory prefix.
            files.Add((file, name));
        }
        // If only definition.json or package.tar were present, nothing remains to pack and the app
        // is treated as unreadable.
        if (files.Count == 0)
        {
            return (null, "no files in app directory");
        }

        // Holds the whole inner tar in memory; the finished bytes are both hashed and embedded, so
        // they must be complete first.
        using var ms = new MemoryStream();
        // Deterministic ordering — sort by entry name so two exports of the
        // same source produce the same byte stream (and therefore the same
        // SHA256).
        files.Sort((a, b) => string.CompareOrdinal(a.EntryName, b.EntryName));

        // Ordinal order ignores culture, so "B.js" comes before "a.js" because uppercase code
        // points are lower.
        foreach (var (full, name) in files)
        {
            ct.ThrowIfCancellationRequested();
            // Each file is read whole into memory before it is written as an entry.
            var bytes = await File.ReadAllBytesAsync(full, ct);
            await WriteTarEntryAsync(ms, name, bytes, ct);
        }
        // Two zero blocks close the inner tar, the same trailer the outer bundle gets.
        await ms.WriteAsync(new byte[TarBlockSize * 2], ct);
        return (ms.ToArray(), null);
    }

    // ---------------------------------------------------------------- Import

    public async Task<BundleImportResult> ImportAsync(Stream input, CancellationToken ct = default)
    {
        // The counters run alongside the outcome list so the result reports totals without
        // recounting.
        var outcomes = new List<BundleAppOutcome>();
        int imported = 0, skipped = 0, failed = 0;

        // Buffer the whole gzipped tar in memory. Buffering keeps the
        // GZipStream + tar parser simple and avoids dealing with the
        // input stream's lifetime across nested using scopes.
        using var ms = new MemoryStream();
        // The whole compressed bundle is copied into memory before any parsing.
        await input.CopyToAsync(ms, ct);
        var bundle = ms.ToArray();
        // An empty upload is rejected before decompression is attempted.
        if (bundle.Length == 0)
        {
            throw new InvalidOperationException("Bundle is empty.");
        }

        BundleManifest? manifest = null;
        // Case-insensitive keys let a manifest filename match its entry regardless of case; a
        // repeated name keeps the last entry's content.
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        // All entries are read before any app is saved, so manifest.json may sit anywhere in the
        // tar and a bad format version aborts before anything is imported.
        using (var gz = new GZipStream(new MemoryStream(bundle), CompressionMode.Decompress))
        await foreach (var entry in ReadTarEntriesAsync(gz, ct))
        {
            // An entry with an empty name can't be looked up, so it is dropped.
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }
            if (entry.Name == "manifest.json")
            {
                var json = Encoding.UTF8.GetString(entry.Content);
                manifest = JsonSerializer.Deserialize<BundleManifest>(json)
                    ?? throw new InvalidOperationException("Bundle manifest is null or malformed.");
                // Only the exact current version is accepted; older and newer bundles both fail
                // here.
                if (manifest.FormatVersion != CurrentFormatVersion)
                {
                    throw new InvalidOperationException(
                        $"Bundle format version {manifest.FormatVersion} is not supported " +
                        $"(this build expects {CurrentFormatVersion}).");
                }
                continue;
            }
            // Everything else is stored by name, including checksums.txt, which import never
            // consults because the hashes come from the manifest.
            entries[entry.Name] = entry.Content;
        }

        // The app list, filenames and hashes all come from the manifest, so a bundle without one
        // cannot be imported.
        if (manifest is null)
        {
            throw new InvalidOperationException("Bundle did not contain a manifest.json entry.");
        }

        // Ids compare case-insensitively, so a bundled "Foo" is skipped when "foo" already exists
        // locally.
        var localAppIds = _packageStore.List()
            .Where(d => !string.IsNullOrWhiteSpace(d.Manifest?.AppId))
            .Select(d => d.Manifest!.AppId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Apps are processed one at a time in manifest order; a failure is recorded and the loop
        // moves on to the next app.
        foreach (var app in manifest.Apps)
        {
            ct.ThrowIfCancellationRequested();
            _logger.LogInformation("[AppBundleService] Importing {Id} v{Version} ({Size} bytes)",
                app.AppId, app.Version, app.SizeBytes);

            try
            {
                // Existing apps are never overwritten, whatever version the bundle carries.
                if (localAppIds.Contains(app.AppId))
                {
                    outcomes.Add(BundleAppOutcome.Skipped_(app.AppId, app.Version,
                        "app already exists locally; delete it first if you want to overwrite"));
                    skipped++;
                    continue;
                }

                var entryName = $"packages/{app.Filename}";
                // The lookup uses the manifest's filename, not the app id, so the entry must carry
                // exactly that name under packages/.
                if (!entries.TryGetValue(entryName, out var bytes))
                {
                    outcomes.Add(BundleAppOutcome.Failed_(app.AppId, app.Version,
                        $"package entry '{entryName}' missing from bundle"));
                    failed++;
                    continue;
                }

                // Hashed over the exact inner tar bytes, the same bytes export hashed.
                var actualSha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                // On mismatch only the first 12 hex digits of each hash are reported, via
                // ShortSha.
                if (!string.Equals(actualSha, app.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    outcomes.Add(BundleAppOutcome.Failed_(app.AppId, app.Version,
                        $"SHA256 mismatch (bundle claims {ShortSha(app.Sha256)}…, actual {ShortSha(actualSha)}…)"));
                    failed++;
                    continue;
                }

                using var pkg = new MemoryStream(bytes);
                // Validation, cataloguing and further processing happen inside the store; the
                // returned definition is not used here.
                var def = await _packageStore.SavePackageFromStreamAsync(app.Filename, pkg, ct);

                outcomes.Add(BundleAppOutcome.Imported_(app.AppId, app.Version));
                // Recording the id means a second manifest entry for the same app in this bundle
                // is skipped rather than saved twice.
                localAppIds.Add(app.AppId);
                imported++;
                _logger.LogInformation("[AppBundleService] Imported {Id} v{Version} ({Bytes} bytes)",
                    app.AppId, app.Version, bytes.Length);
            }
            catch (PackageValidationException pvex)
            {
                // Validation failures from the store get their own prefix so they read differently
                // from other errors.
                outcomes.Add(BundleAppOutcome.Failed_(app.AppId, app.Version,
                    "Gate-2 validation failed: " + pvex.Message));
                failed++;
            }
            catch (Exception ex)
            {
                // Any other exception becomes a failed outcome carrying its type name, so the
                // remaining apps are still attempted.
                outcomes.Add(BundleAppOutcome.Failed_(app.AppId, app.Version, ex.GetType().Name + ": " + ex.Message));
                failed++;
            }
        }

        // Total is the manifest's app count, which equals imported + skipped + failed because
        // every app ends in exactly one branch.
        var result = new BundleImportResult(manifest.Apps.Count, imported, skipped, failed, outcomes);
        _logger.LogInformation(
            "[AppBundleService] Bundle import complete: {Imported} imported, {Skipped} skipped, {Failed} failed (out of {Total})",
            imported, skipped, failed, manifest.Apps.Count);
        return result;
    }

    // ---------------------------------------------------------------- Tar primitives (POSIX/USTAR)

    private readonly record struct TarReadEntry(string Name, byte[] Content);

    /// <summary>
    /// Writes one tar entry + content + zero padding to a 512-byte boundary.
    /// USTAR header layout:
    /// <code>
    /// offset 0,   100 bytes   name           (NUL-terminated; names longer than 100 bytes are truncated)
    /// offset 100,   8 bytes   mode           (octal ASCII; 0644)
    /// offset 108,   8 bytes   uid            (octal; 0)
    /// offset 116,   8 bytes   gid            (octal; 0)
    /// offset 124,  12 bytes   size           (octal; exact bytes of the entry's content)
    /// offset 136,  12 bytes   mtime          (octal; 0)
    /// offset 148,   8 bytes   checksum       (octal; computed last; spaces while calculating)
    /// offset 156,   1 byte    typeflag       ('0' = regular file)
    /// offset 157, 100 bytes   linkname       (NUL fill)
    /// offset 257,   8 bytes   magic+version  ("ustar\0" + "00")
    /// offset 265,  32 bytes   uname          (NUL fill)
    /// offset 297,  32 bytes   gname          (NUL fill)
    /// offset 329,   8 bytes   devmajor       (NUL fill)
    /// offset 337,   8 bytes   devminor       (NUL fill)
    /// offset 345, 155 bytes   prefix         (NUL fill)
    /// offset 500,  12 bytes   padding        (NUL)
    /// </code>
    /// </summary>
    private static async Task WriteTarEntryAsync(Stream tar, string name, byte[] content, CancellationToken ct)
    {
        // Header first, then raw content, then zero fill to the next 512-byte boundary.
        var header = BuildTarHeader(name, content.Length);
        await tar.WriteAsync(header, ct);
        await tar.WriteAsync(content, ct);
        // For 1000 content bytes: 1000 % 512 = 488 and 512 - 488 = 24 pad bytes; for 1024 bytes
        // the outer % 512 turns 512 into 0.
        var pad = (TarBlockSize - (content.Length % TarBlockSize)) % TarBlockSize;
        if (pad > 0)
        {
            await tar.WriteAsync(new byte[pad], ct);
        }
    }

    private static async Task WriteTarEntryAsync(Stream tar, string name, string content, CancellationToken ct)
    {
        // Text is encoded as UTF-8 without a byte order mark.
        await WriteTarEntryAsync(tar, name, Encoding.UTF8.GetBytes(content), ct);
    }

    private static byte[] BuildTarHeader(string name, long size)
    {
        var header = new byte[TarBlockSize];

        // Encoded as UTF-8, the same encoding the reader uses to decode this field.
        var nameBytes = Encoding.UTF8.GetBytes(name);
        if (nameBytes.Length > 100) // PaxHeaders are out of scope for the bundle format.
        {
            nameBytes = nameBytes[..100];
        }
        // The rest of the 100-byte name field stays zero, which the reader takes as the end of the
        // name.
        Array.Copy(nameBytes, 0, header, 0, nameBytes.Length);

        // mode 0644
        WriteOctal(header, 100, 8, 0x1A4);
        // uid + gid 0
        WriteOctal(header, 108, 8, 0);
        WriteOctal(header, 116, 8, 0);
        // size — the actual content length, so the importer can stream it back
        WriteOctal(header, 124, 12, size);
        // mtime 0 — keeps repacked bytes identical across exports.
        WriteOctal(header, 136, 12, 0);

        // checksum field is computed last, with all 8 checksum bytes treated
        // as ASCII spaces during the sum. We pre-fill with spaces here.
        for (int i = 148; i < 156; i++) header[i] = (byte)' ';

        // typeflag '0' = regular file
        header[156] = (byte)'0';

        // USTAR magic + version. "ustar" + "00"
        var ustar = Encoding.ASCII.GetBytes("ustar\0");
        // The magic fills bytes 257-262 and the two-character version bytes 263-264.
        Array.Copy(ustar, 0, header, 257, ustar.Length);
        var version = Encoding.ASCII.GetBytes("00");
        Array.Copy(version, 0, header, 263, version.Length);

        // Finalize checksum: sum of all 512 unsigned bytes (with the checksum
        // field treated as spaces) then write back as 6 octal digits + NUL + space.
        uint sum = 0;
        // Summed while bytes 148-155 are still spaces, so the stored value does not include
        // itself.
        for (int i = 0; i < TarBlockSize; i++) sum += header[i];
        // Six octal digits and a NUL fill bytes 148-154, and the space at 155 completes the field;
        // a sum of 4660 is stored as "011064".
        WriteOctal(header, 148, 7, sum);
        header[155] = (byte)' ';

        return header;
    }

    private static void WriteOctal(byte[] buf, int offset, int length, long value)
    {
        // Tar's octal fields are length-1 octal digits terminated by NUL.
        var digits = length - 1;
        // With length 12 and value 1000 there are 11 digits: octal 1750 padded to "00000001750".
        var s = Convert.ToString(value, 8).PadLeft(digits, '0');
        if (s.Length > digits)
        {
            s = s[^digits..]; // truncate high bits if the value overflows the field
        }
        var bytes = Encoding.ASCII.GetBytes(s);
        Array.Copy(bytes, 0, buf, offset, bytes.Length);
        // The terminating NUL lands at offset + length - 1, the last byte of the field.
        buf[offset + bytes.Length] = 0;
    }

    private static bool TryParseOctalSize(string sizeStr, out long size)
    {
        size = 0;
        // Trim removes spaces around the digits.
        var trimmed = sizeStr.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return false;
        }
        try
        {
            // A non-octal character raises FormatException, which is reported below as a failed
            // parse rather than an error.
            size = Convert.ToInt64(trimmed, 8);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    private static bool IsAllZero(byte[] buf)
    {
        // An all-zero header block marks the end of the archive; all 512 bytes must be zero.
        for (int i = 0; i < buf.Length; i++)
        {
            if (buf[i] != 0)
            {
                return false;
            }
        }
        return true;
    }

    private static string ExtractTarString(byte[] header, int offset, int length)
    {
        var slice = new byte[length];
        Array.Copy(header, offset, slice, 0, length);
        // The string ends at the first NUL, or at the field width if there is none.
        var firstNul = Array.IndexOf(slice, (byte)0);
        int len = firstNul < 0 ? length : firstNul;
        return Encoding.UTF8.GetString(slice, 0, len);
    }

    /// <summary>
    /// Reads tar entries sequentially from a (already-decompressed) tar stream.
    /// Stops at a zero block or at end of stream.
    /// No PAX extended headers, no symlinks (the bundle never embeds either).
    /// </summary>
    private static async IAsyncEnumerable<TarReadEntry> ReadTarEntriesAsync(
        Stream tar, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // One header buffer is reused for every entry and overwritten before each use.
        var header = new byte[TarBlockSize];
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // With throwOnEndOfStream false a short read signals the end instead of throwing, so a
            // tar without its trailer still yields its complete entries.
            int read = await tar.ReadAtLeastAsync(header.AsMemory(0, TarBlockSize), TarBlockSize, throwOnEndOfStream: false, ct);
            if (read < TarBlockSize)
            {
                // EOF — we're done.
                yield break;
            }
            if (IsAllZero(header))
            {
                // EOF marker (one of the two trailing zero blocks).
                yield break;
            }

            // Only name and size are read; mode, type flag, stored checksum and the prefix field
            // are ignored.
            var entryName = ExtractTarString(header, 0, 100);
            var sizeStr = ExtractTarString(header, 124, 12);
            if (!TryParseOctalSize(sizeStr, out var size))
            {
                // Garbage size field — skip this header block.
                continue;
            }

            // Array.MaxLength bounds the content so it fits into one byte array.
            if (size < 0 || size > Array.MaxLength)
            {
                throw new InvalidOperationException(
                    $"Bundle entry '{entryName}' declares an unsupported size of {size} bytes.");
            }

            // The content read throws if the stream ends before the declared size.
            var content = await ReadTarContentAsync(tar, size, ct);

            // Per POSIX tar: each entry's content is padded out to the next
            // 512-byte boundary. Skip the padding to land on the next header.
            var pad = (TarBlockSize - (size % TarBlockSize)) % TarBlockSize;
            if (pad > 0)
            {
                var padBuf = new byte[pad];
                // ReadExactlyAsync throws on a truncated stream, so a cut-off padding block ends
                // enumeration with an exception.
                await tar.ReadExactlyAsync(padBuf, ct);
            }

            // Yielded only after content and padding are consumed, so the stream sits on the next
            // header when the caller resumes.
            yield return new TarReadEntry(entryName, content);
        }
    }

    /// <summary>
    /// Reads exactly <paramref name="size"/> content bytes in chunks, so memory
    /// grows with the bytes actually present in the stream rather than with the
    /// size declared in the header.
    /// </summary>
    private static async Task<byte[]> ReadTarContentAsync(Stream tar, long size, CancellationToken ct)
    {
        // Zero-length entries allocate nothing and read nothing.
        if (size == 0)
        {
            return Array.Empty<byte>();
        }
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        long remaining = size;
        while (remaining > 0)
        {
            // For size 200000 the reads are 81920, 81920, then 36160 bytes.
            var n = (int)Math.Min(chunk.Length, remaining);
            // Throws if the stream ends early, so a truncated entry is never returned partially
            // filled.
            await tar.ReadExactlyAsync(chunk.AsMemory(0, n), ct);
            buffer.Write(chunk, 0, n);
            remaining -= n;
        }
        return buffer.ToArray();
    }

    private static string SanitizeForFilename(string s)
    {
        // Filenames in the bundle get embedded into entry names — keep them
        // safe for both tar and the on-disk artifact folder.
        if (string.IsNullOrEmpty(s)) return "_";
        // Each character other than letters, digits, '-', '.' and '_' becomes '_', one for one, so
        // the length is preserved.
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_')
            {
                sb.Append(c);
            }
            else
            {
                sb.Append('_');
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Shortens hashes to 12 characters for messages; shorter strings come back whole.
    /// </summary>
    private static string ShortSha(string sha) =>
        sha.Length < 12 ? sha : sha[..12];
}
