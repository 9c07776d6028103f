using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Reads and extracts pushed app packages. The uploaded file is either a
/// <b>zip</b> archive or a legacy <c>.tar.gz</c> / <c>.tar</c> tarball; the
/// format is sniffed from the leading magic bytes.
/// <para>
/// Expected layout (files are matched by base name, so they may live under a
/// single top-level directory):
/// </para>
/// <code>
/// manifest.json
/// config-schema.json
/// compose.yaml.template                  (legacy)
/// compose.yaml + compose.contract.json   (contract format)
/// appsettings.template.json              (optional)
/// image.tar                              (optional)
/// icon.svg / icon.png                    (optional)
/// description.md / README.md             (optional)
/// </code>
/// <para>
/// Zip parsing delegates to <see cref="ZipArchive"/>. Tarballs are parsed
/// directly from the POSIX ustar header layout without third-party deps.
/// </para>
/// </summary>
public sealed class PackageParser
{
    private readonly ILogger<PackageParser> _logger;

    public PackageParser(ILogger<PackageParser> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Read ONLY manifest.json from a package without extracting any files.
    /// </summary>
    public async Task<AppManifest?> ReadManifestAsync(string tarballPath)
    {
        using var fs = File.OpenRead(tarballPath);
        if (IsZipArchive(fs))
        {
            return ReadManifestFromZip(fs);
        }
        await using var tarStream = OpenTarStream(fs);
        var entry = await ReadEntryAsync(tarStream, "manifest.json");
        if (entry is null) return null;
        try
        {
            return JsonSerializer.Deserialize<AppManifest>(entry.Value.Content,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[PackageParser] Invalid manifest.json in {Path}", tarballPath);
            return null;
        }
    }

    private static AppManifest? ReadManifestFromZip(Stream fs)
    {
        using var zip = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: true);
        var entry = zip.GetEntry("manifest.json")
            ?? zip.Entries.FirstOrDefault(e => e.Name == "manifest.json");
        if (entry is null) return null;
        using var src = entry.Open();
        using var ms = new MemoryStream();
        src.CopyTo(ms);
        try
        {
            return JsonSerializer.Deserialize<AppManifest>(ms.ToArray(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { return null; }
    }

    /// <summary>
    /// Extract a package into <paramref name="destDir"/>. The package file
    /// format is sniffed from magic bytes — <c>PK\x03\x04</c> for zip,
    /// otherwise a gzip-tarball or raw tarball.
    /// Returns the parsed <see cref="PlatformAppDefinition"/> with all paths set.
    /// </summary>
    public async Task<PlatformAppDefinition> ExtractAsync(string tarballPath, string destDir, AppSource source)
    {
        Directory.CreateDirectory(destDir);

        using var fs = File.OpenRead(tarballPath);
        if (IsZipArchive(fs))
        {
            return await ExtractFromZipAsync(fs, destDir, source).ConfigureAwait(false);
        }

        await using var tarStream = OpenTarStream(fs);

        var entries = await ReadAllKnownEntriesAsync(tarStream).ConfigureAwait(false);
        return await BuildDefinition(entries, destDir, tarballPath, source).ConfigureAwait(false);
    }

    /// <summary>
    /// Extract from a zip archive. Walks the central directory, reads only
    /// entries whose base name is a known package file name, and delegates to
    /// <see cref="BuildDefinition"/> with the same shape the tarball path uses.
    /// </summary>
    private async Task<PlatformAppDefinition> ExtractFromZipAsync(Stream fs, string destDir, AppSource source)
    {
        Directory.CreateDirectory(destDir);

        using var zip = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: true);
        var knownNames = new HashSet<string>
        {
            "manifest.json", "config-schema.json",
            "compose.yaml.template",
            "compose.yaml", "compose.contract.json",
            "appsettings.template.json",
            "image.tar", "icon.svg", "icon.png", "description.md", "README.md",
        };
        var dict = new Dictionary<string, TarEntry>();
        foreach (var entry in zip.Entries)
        {
            // Skip directory entries.
            if (entry.Length == 0 && entry.FullName.EndsWith('/')) continue;
            // Strip leading "./" prefix that archive tools sometimes add.
            var name = entry.FullName.StartsWith("./") ? entry.FullName[2..] : entry.FullName;
            var baseName = name.Contains('/') ? name[(name.LastIndexOf('/') + 1)..] : name;
            if (!knownNames.Contains(baseName)) continue;
            using var src = entry.Open();
            var ms = new MemoryStream();
            src.CopyTo(ms);
            dict[baseName] = new TarEntry(baseName, ms.ToArray());
        }
        return await BuildDefinition(dict, destDir, packagePath: "", source).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared tail of <see cref="ExtractAsync"/> and
    /// <see cref="ExtractFromZipAsync"/>: write the in-memory entries to the
    /// app dir, parse manifest + schema, copy optional sidecars, and build
    /// the resulting <see cref="PlatformAppDefinition"/>.
    /// </summary>
    private async Task<PlatformAppDefinition> BuildDefinition(
        Dictionary<string, TarEntry> entries,
        string destDir,
        string packagePath,
        AppSource source)
    {
        if (!entries.TryGetValue("manifest.json", out var manifestEntry))
            throw new InvalidOperationException("Tarball does not contain manifest.json at the root.");
        if (!entries.TryGetValue("config-schema.json", out var schemaEntry))
            throw new InvalidOperationException("Tarball does not contain config-schema.json at the root.");

        // Compose source resolution. The package may contain EITHER:
        //   (a) compose.yaml.template — legacy format.
        //   (b) compose.yaml + compose.contract.json — contract format.
        //
        // Both present is ambiguous and rejected.
        bool hasContract        = entries.ContainsKey("compose.contract.json");
        bool hasContractCompose = entries.ContainsKey("compose.yaml");
        bool hasLegacyTemplate  = entries.ContainsKey("compose.yaml.template");
        if (hasContract && hasLegacyTemplate)
        {
            throw new InvalidOperationException(
                "Package contains BOTH compose.yaml.template (legacy format) and "
                + "compose.contract.json (contract format). Pick ONE — the platform "
                + "does not support mixing formats. See docs/apps/COMPOSE_CONTRACT_FORMAT.md "
                + "for the migration path.");
        }

        var manifestPath = Path.Combine(destDir, "manifest.json");
        var schemaPath = Path.Combine(destDir, "config-schema.json");
        await File.WriteAllBytesAsync(manifestPath, manifestEntry.Content).ConfigureAwait(false);
        await File.WriteAllBytesAsync(schemaPath, schemaEntry.Content).ConfigureAwait(false);

        string? composeFilePath = null;
        string? contractPath = null;
        string composeTemplatePath;

        if (hasContract || hasContractCompose)
        {
            // Contract format must have BOTH files. Mismatched halves
            // (contract without compose.yaml, or compose.yaml without the
            // contract) is a packaging error.
            if (!hasContract)
                throw new InvalidOperationException(
                    "Package contains compose.yaml but no compose.contract.json. "
                    + "The contract format requires BOTH files — see "
                    + "docs/apps/COMPOSE_CONTRACT_FORMAT.md.");
            if (!hasContractCompose)
                throw new InvalidOperationException(
                    "Package contains compose.contract.json but no compose.yaml. "
                    + "The contract format requires BOTH files — see "
                    + "docs/apps/COMPOSE_CONTRACT_FORMAT.md.");

            composeFilePath = Path.Combine(destDir, "compose.yaml");
            contractPath = Path.Combine(destDir, "compose.contract.json");
            // compose.yaml also serves as the ComposeTemplatePath downstream.
            composeTemplatePath = composeFilePath;
            await File.WriteAllBytesAsync(composeFilePath,
                entries["compose.yaml"].Content).ConfigureAwait(false);
            await File.WriteAllBytesAsync(contractPath,
                entries["compose.contract.json"].Content).ConfigureAwait(false);
        }
        else if (hasLegacyTemplate)
        {
            composeTemplatePath = Path.Combine(destDir, "compose.yaml.template");
            await File.WriteAllBytesAsync(composeTemplatePath,
                entries["compose.yaml.template"].Content).ConfigureAwait(false);
        }
        else
        {
            throw new InvalidOperationException(
                "Tarball does not contain compose.yaml.template (legacy format) "
                + "or compose.yaml + compose.contract.json (contract format). The "
                + "package must declare one or the other. See "
                + "docs/apps/COMPOSE_CONTRACT_FORMAT.md.");
        }

        // Parse manifest and schema as a sanity check.
        AppManifest? manifest = null;
        ConfigSchema? schema = null;
        try
        {
            manifest = JsonSerializer.Deserialize<AppManifest>(manifestEntry.GetText(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            schema = JsonSerializer.Deserialize<ConfigSchema>(schemaEntry.GetText(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to parse manifest.json or config-schema.json: {ex.Message}", ex);
        }

        if (manifest is null || schema is null)
            throw new InvalidOperationException("manifest.json or config-schema.json is empty");

        // AppId should match between manifest and schema (if schema declares one).
        if (!string.IsNullOrEmpty(manifest.AppId) && !string.IsNullOrEmpty(schema.AppId)
            && manifest.AppId != schema.AppId)
        {
            _logger.LogWarning("[PackageParser] appId mismatch: manifest='{M}' schema='{S}' (using manifest)",
                manifest.AppId, schema.AppId);
        }

        var def = new PlatformAppDefinition
        {
            Manifest = manifest,
            Schema = schema,
            PackagePath = packagePath,
            AppDir = destDir,
            ManifestPath = manifestPath,
            SchemaPath = schemaPath,
            ComposeTemplatePath = composeTemplatePath ?? "",
            ComposeFilePath = composeFilePath,
            ContractPath = contractPath,
            Source = source,
        };

        // Optional sidecars
        if (entries.TryGetValue("appsettings.template.json", out var atpl))
        {
            def.AppSettingsTemplatePath = Path.Combine(destDir, "appsettings.template.json");
            await File.WriteAllBytesAsync(def.AppSettingsTemplatePath, atpl.Content).ConfigureAwait(false);
        }
        if (entries.TryGetValue("image.tar", out var img))
        {
            // Persist the image archive next to the extracted manifest.
            def.ImageTarPath = Path.Combine(destDir, "image.tar");
            await File.WriteAllBytesAsync(def.ImageTarPath, img.Content).ConfigureAwait(false);
        }
        foreach (var icon in new[] { "icon.svg", "icon.png" })
        {
            if (entries.TryGetValue(icon, out var ic))
            {
                def.IconPath = Path.Combine(destDir, icon);
                await File.WriteAllBytesAsync(def.IconPath, ic.Content).ConfigureAwait(false);
                break;
            }
        }
        foreach (var desc in new[] { "description.md", "README.md" })
        {
            if (entries.TryGetValue(desc, out var d))
            {
                def.DescriptionPath = Path.Combine(destDir, desc);
                await File.WriteAllBytesAsync(def.DescriptionPath, d.Content).ConfigureAwait(false);
                break;
            }
        }

        return def;
    }

    /// <summary>
    /// Read the magic header to decide whether the inbound stream is a GZip
    /// (<c>.tar.gz</c>) or a raw POSIX tar (<c>.tar</c>).
    /// Caller is responsible for <c>await using</c> on the returned stream.
    /// </summary>
    private static Stream OpenTarStream(Stream fs)
    {
        if (!fs.CanSeek || fs.Length < 4) return fs;
        var magic = new byte[4];
        fs.ReadExactly(magic, 0, 4);
        fs.Position = 0;
        if (magic[0] == 0x1F && magic[1] == 0x8B)
        {
            // The tar walkers need a seekable stream with a known length.
            using var gzip = new GZipStream(fs, CompressionMode.Decompress, leaveOpen: true);
            var buffered = new MemoryStream();
            gzip.CopyTo(buffered);
            buffered.Position = 0;
            return buffered;
        }
        if (magic[0] == (byte)'P' && magic[1] == (byte)'K'
            && magic[2] == 0x03
            && (magic[3] == 0x04 || magic[3] == 0x06 || magic[3] == 0x08))
            return fs; // zip — caller reads via ZipArchive directly
        return fs; // raw tar
    }

    /// <summary>True when the first 4 bytes indicate a PKZIP archive.</summary>
    internal static bool IsZipArchive(Stream fs)
    {
        if (!fs.CanSeek || fs.Length < 4) return false;
        var magic = new byte[4];
        fs.ReadExactly(magic, 0, 4);
        fs.Position = 0;
        return magic[0] == 'P' && magic[1] == 'K' && magic[2] == 0x03 && magic[3] == 0x04;
    }

    // -----------------------------------------------------------------------
    // Mini tar parser (POSIX ustar header layout)
    // -----------------------------------------------------------------------

    private readonly record struct TarEntry(string Name, byte[] Content)
    {
        public string GetText() => Encoding.UTF8.GetString(Content);
    }

    private static async Task<TarEntry?> ReadEntryAsync(Stream tarStream, string name)
    {
        while (tarStream.Position < tarStream.Length)
        {
            // 512-byte header
            var header = new byte[512];
            int read = await tarStream.ReadAsync(header.AsMemory(0, 512)).ConfigureAwait(false);
            if (read < 512) break;
            // Check for end-of-archive (zero block)
            if (header.All(b => b == 0)) break;

            var rawName = ExtractTarString(header, 0, 100);
            var sizeStr = ExtractTarString(header, 124, 12);

            if (TryParseOctalSize(sizeStr, out long size))
            {
                EnsureEntryFits(tarStream, rawName, size);

                // ustar names may be "./manifest.json" or
                // "nested/dir/manifest.json"; strip a leading "./" and take
                // the basename to match both layouts uniformly.
                string cleanName = rawName.StartsWith("./") ? rawName[2..] : rawName;
                string baseName = cleanName.Contains('/')
                    ? cleanName[(cleanName.LastIndexOf('/') + 1)..]
                    : cleanName;

                var data = new byte[size];
                if (size > 0)
                    await tarStream.ReadExactlyAsync(data).ConfigureAwait(false);

                // Pad to 512-byte boundary
                var pad = size % 512 == 0 ? 0 : 512 - (size % 512);
                if (pad > 0) tarStream.Seek(pad, SeekOrigin.Current);

                // Skip PAX extended/global header records ('x' / 'g').
                bool isPaxHeader = header[156] == (byte)'x' || header[156] == (byte)'g';
                if (!isPaxHeader && (baseName == name || cleanName == name))
                    return new TarEntry(baseName, data);
            }
        }
        return null;
    }

    /// <summary>
    /// Walk the entire tarball, retaining ONLY entries whose base name is a
    /// known package file name. Files we don't recognise are skipped without
    /// loading them into RAM.
    /// </summary>
    private static async Task<Dictionary<string, TarEntry>> ReadAllKnownEntriesAsync(Stream tarStream)
    {
        var result = new Dictionary<string, TarEntry>();
        var knownNames = new HashSet<string>
        {
            "manifest.json", "config-schema.json",
            "compose.yaml.template",
            "compose.yaml", "compose.contract.json",
            "appsettings.template.json",
            "image.tar", "icon.svg", "icon.png", "description.md", "README.md",
        };
        while (tarStream.Position < tarStream.Length)
        {
            var header = new byte[512];
            int read = await tarStream.ReadAsync(header.AsMemory(0, 512)).ConfigureAwait(false);
            if (read < 512) break;
            if (header.All(b => b == 0)) break;

            var rawName = ExtractTarString(header, 0, 100);
            var sizeStr = ExtractTarString(header, 124, 12);

            if (TryParseOctalSize(sizeStr, out long size))
            {
                EnsureEntryFits(tarStream, rawName, size);

                string cleanName = rawName.StartsWith("./") ? rawName[2..] : rawName;
                string baseName = cleanName.Contains('/')
                    ? cleanName[(cleanName.LastIndexOf('/') + 1)..]
                    : cleanName;

                if (!knownNames.Contains(baseName))
                {
                    // Skip — jump straight past data + padding.
                    var jump = ((size + 511) / 512) * 512;
                    tarStream.Seek(jump, SeekOrigin.Current);
                    continue;
                }

                var data = new byte[size];
                if (size > 0)
                    await tarStream.ReadExactlyAsync(data).ConfigureAwait(false);

                var pad = size % 512 == 0 ? 0 : 512 - (size % 512);
                if (pad > 0) tarStream.Seek(pad, SeekOrigin.Current);

                result[baseName] = new TarEntry(baseName, data);
            }
        }
        return result;
    }

    /// <summary>
    /// Ensure a header's declared entry size lies within the data that
    /// remains in the archive.
    /// </summary>
    private static void EnsureEntryFits(Stream tarStream, string rawName, long size)
    {
        if (size < 0 || size > tarStream.Length - tarStream.Position)
            throw new InvalidDataException(
                $"Tar entry '{rawName}' declares size {size}, which exceeds the remaining archive data.");
    }

    private static string ExtractTarString(byte[] header, int offset, int length)
    {
        var bytes = new byte[length];
        Array.Copy(header, offset, bytes, 0, length);
        // Trim at the first NUL
        var nul = Array.IndexOf(bytes, (byte)0);
        var len = nul < 0 ? length : nul;
        return Encoding.UTF8.GetString(bytes, 0, len);
    }

    /// <summary>
    /// Parse the octal size field of a ustar header, tolerating surrounding
    /// whitespace. Reports failure via the return value instead of throwing.
    /// </summary>
    private static bool TryParseOctalSize(string sizeStr, out long size)
    {
        size = 0;
        var trimmed = sizeStr.Trim();
        if (string.IsNullOrEmpty(trimmed)) return false;
        try
        {
            size = Convert.ToInt64(trimmed, 8);
            return true;
        }
        catch (FormatException) { return false; }
        catch (OverflowException) { return false; }
    }
}
