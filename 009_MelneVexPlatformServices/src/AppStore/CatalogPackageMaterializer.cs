/*
 * Looks up an app entry in the local catalog by id and optional version, synthesizes four package
 * files from it, zips them in memory and hands the zip to the package store.
 * MaterializeFromCatalogAsync drives the flow: FindCatalogEntryAsync selects the entry,
 * BuildPackageFiles rewrites the compose template through TransformCompose, and BuildPackageZip
 * packs the result. ExtractImage and ResolveInternalPort read the already-substituted compose, so
 * the transform must run before them. The helpers are static and share no state between calls.
 * Template problems surface as InvalidOperationException rather than as a null result.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Turns a built-in/public catalog entry into an ordinary package-store package: synthesizes
/// manifest.json + compose.contract.json + compose.yaml + config-schema.json, zips them, and
/// saves the result into the package store.
///
/// Materializes only — never stages, installs or deletes anything.
/// </summary>
public sealed class CatalogPackageMaterializer
{
    private readonly LocalAppStoreService _catalog;
    private readonly AppPackageStore _packageStore;
    private readonly ILogger<CatalogPackageMaterializer> _logger;

    public CatalogPackageMaterializer(
        LocalAppStoreService catalog,
        AppPackageStore packageStore,
        ILogger<CatalogPackageMaterializer> logger)
    {
        _catalog = catalog;
        _packageStore = packageStore;
        _logger = logger;
    }

    /// <summary>
    /// Materializes a catalog entry (built-in or public, by <paramref name="appId"/> and optional
    /// <paramref name="version"/>) into the package store as a normal package. Returns the stored
    /// definition, or <c>null</c> when the entry isn't in the catalog at all.
    /// </summary>
    public async Task<PlatformAppDefinition?> MaterializeFromCatalogAsync(
        string appId,
        string version,
        CancellationToken ct = default)
    {
        // Null only when the id is blank or matches no built-in or public entry; a requested
        // version that is absent still yields the first entry for that id.
        var manifest = await FindCatalogEntryAsync(appId, version, ct);
        if (manifest is null)
        {
            return null;
        }

        // An unsupported placeholder or a template with no image line throws
        // InvalidOperationException here, and that propagates to the caller instead of becoming
        // null.
        var packageFiles = BuildPackageFiles(manifest);
        var zipBytes = BuildPackageZip(packageFiles);

        await using var ms = new MemoryStream(zipBytes);
        // The zip name uses the catalog entry's AppId and Version as they stand; the sanitized id
        // and the "0.1.0" version fallback apply only inside the zipped files.
        var fileName = $"{manifest.AppId}-{manifest.Version}.zip";
        var definition = await _packageStore.SavePackageFromStreamAsync(fileName, ms, ct);

        // Logs the id and version from the definition the store returned, not from the catalog
        // entry.
        _logger.LogInformation(
            "[CatalogMaterializer] Materialized catalog app {Id} v{Version} into the package store",
            definition.Manifest.AppId, definition.Manifest.Version);

        return definition;
    }

    private async Task<AppManifest?> FindCatalogEntryAsync(
        string appId, string version, CancellationToken ct)
    {
        // A blank id returns before the catalog is loaded at all.
        if (string.IsNullOrWhiteSpace(appId))
        {
            return null;
        }

        var catalog = await _catalog.GetCatalogAsync(ct);
        // Built-in entries are listed before public ones, so when both hold the id, the built-in
        // entry is the first candidate and wins the fallback below. Only the requested id is
        // trimmed, and the compare ignores case: " Paperless " matches an entry "paperless".
        var candidates = catalog.BuiltIn.Concat(catalog.Public)
            .Where(m => string.Equals(m.AppId, appId.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        // exact version match wins, otherwise fall back to the first catalog entry for this id
        if (!string.IsNullOrWhiteSpace(version))
        {
            var exact = candidates.FirstOrDefault(m =>
                string.Equals(m.Version, version.Trim(), StringComparison.OrdinalIgnoreCase));
            if (exact is not null)
            {
                return exact;
            }
        }

        // Reached with a blank version or one that matches no candidate; asking for "9.9" when
        // only "1.2" and "1.3" exist returns whichever of those is listed first.
        return candidates.First();
    }

    // ---- Package synthesis ----

    public sealed class MaterializedManifest
    {
        [JsonPropertyName("schemaVersion")] public string SchemaVersion { get; set; } = "1.0";
        [JsonPropertyName("appId")] public string AppId { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("publisher")] public string? Publisher { get; set; }
        [JsonPropertyName("category")] public string? Category { get; set; }
        [JsonPropertyName("tags")] public List<string>? Tags { get; set; }
        [JsonPropertyName("description")] public string? Description { get; set; }
        /// <summary>
        /// The default file names match the zip entry keys that BuildPackageFiles writes, so the
        /// manifest points at files the package really holds.
        /// </summary>
        [JsonPropertyName("entry")] public MaterializedEntry Entry { get; set; } = new();
        [JsonPropertyName("ports")] public MaterializedPorts Ports { get; set; } = new();
        [JsonPropertyName("routing")] public MaterializedRouting Routing { get; set; } = new();
    }

    public sealed class MaterializedEntry
    {
        [JsonPropertyName("compose")] public string Compose { get; set; } = "compose.yaml";
        [JsonPropertyName("configSchema")] public string ConfigSchema { get; set; } = "config-schema.json";
    }

    public sealed class MaterializedPorts
    {
        /// <summary>
        /// Zero until set; BuildPackageFiles always fills it from ResolveInternalPort, which only
        /// returns positive values.
        /// </summary>
        [JsonPropertyName("internal")] public int Internal { get; set; }
        [JsonPropertyName("protocol")] public string Protocol { get; set; } = "http";
    }

    public sealed class MaterializedRouting
    {
        [JsonPropertyName("subdomain")] public string Subdomain { get; set; } = "";
        [JsonPropertyName("basePath")] public string BasePath { get; set; } = "/";
    }

    // config-schema.json declares no config fields and, with a null "sso" block (omitted when
    // written), no platform roles.
    public sealed class MaterializedConfigSchema
    {
        [JsonPropertyName("schemaVersion")] public string SchemaVersion { get; set; } = "1.0";
        [JsonPropertyName("appId")] public string AppId { get; set; } = "";
        /// <summary>
        /// An empty list is still written as [] because WhenWritingNull drops only nulls.
        /// </summary>
        [JsonPropertyName("fields")] public List<object> Fields { get; set; } = new();
        [JsonPropertyName("sso")] public object? Sso { get; set; }
    }

    // Same wire shape as ComposeContract, without referencing it.
    public sealed class MaterializedContract
    {
        [JsonPropertyName("schemaVersion")] public string SchemaVersion { get; set; } = "1.0";
        [JsonPropertyName("appId")] public string AppId { get; set; } = "";
        [JsonPropertyName("image")] public string Image { get; set; } = "";
        [JsonPropertyName("composeFile")] public string ComposeFile { get; set; } = "compose.yaml";
        /// <summary>
        /// Left at its default; the materializer writes no .env entry into the zip itself.
        /// </summary>
        [JsonPropertyName("envFile")] public string EnvFile { get; set; } = ".env";
        [JsonPropertyName("env")] public MaterializedContractEnv Env { get; set; } = new();
    }

    public sealed class MaterializedContractEnv
    {
        [JsonPropertyName("required")] public List<string> Required { get; set; } = new();
        /// <summary>
        /// Stays empty for catalog packages; only Required is filled.
        /// </summary>
        [JsonPropertyName("secrets")] public List<string> Secrets { get; set; } = new();
    }

    /// <summary>
    /// Resolves the internal container port the app listens on, in this order: the compose
    /// template's own port mapping, then the optional <see cref="AppManifest.DefaultPort"/> hint,
    /// then the well-known 8080 default.
    /// Real apps listen on non-8080 ports (paperless-ngx 8000, metabase 3000, uptime-kuma 3001,
    /// stirling-pdf 8080 default), so parsing the mapping keeps the publication pointed at
    /// the real internal port.
    /// </summary>
    private static int ResolveInternalPort(string compose, int defaultPort)
    {
        // Scan the compose's own indented "ports:" list items and take the container side of the
        // first host:container mapping (the host side may be a variable such as "${MELNEVEX_PORT}").
        var lines = compose.Split('\n');
        // inPorts and portsIndent track whether the scan is inside a ports block and the indent of
        // its key; any later non-blank line at or left of that indent ends the block.
        bool inPorts = false;
        int portsIndent = -1;
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Indent counts leading whitespace characters, so a tab counts as one.
            var indent = line.Length - line.TrimStart().Length;
            var trimmed = line.Trim();
            if (!inPorts)
            {
                // An indent of at least 2 skips a top-level ports key, so only a key nested under
                // a service is used; "ports: " followed by text also opens a block, though that
                // inline text itself is never parsed.
                if ((trimmed == "ports:" || trimmed.StartsWith("ports: ", StringComparison.Ordinal)) && indent >= 2)
                {
                    inPorts = true;
                    portsIndent = indent;
                }
                // Also skips the key line itself once the block opens, so it is never read as a
                // list item.
                continue;
            }
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                continue;
            }
            if (indent <= portsIndent)
            {
                // Scanning goes on after a block closes, so a later service's ports block can
                // still supply the port.
                inPorts = false;
                continue;
            }
            // Non-list lines inside the block, such as long-syntax "target: 80" keys, are ignored,
            // so only short "- host:container" items count.
            if (!trimmed.StartsWith("- "))
            {
                continue;
            }
            var item = trimmed[2..].Trim().Trim('"', '\'');
            var colon = item.LastIndexOf(':');
            if (colon <= 0)
            {
                continue;
            }
            var containerPort = item[(colon + 1)..];
            // Drops a protocol suffix, so "80/tcp" becomes "80".
            var slash = containerPort.IndexOf('/');
            if (slash > 0)
            {
                containerPort = containerPort[..slash];
            }
            // A non-numeric or out-of-range container side moves the scan on to the next item.
            if (int.TryParse(containerPort, out var parsed) && parsed > 0 && parsed <= 65_535)
            {
                return parsed;
            }
        }

        // With no usable mapping, DefaultPort 3001 yields 3001, while DefaultPort 0 yields 8080.
        return defaultPort > 0 ? defaultPort : 8080;
    }

    /// <summary>A real Docker container-name suffix must be lowercase alphanumeric + [_.-].</summary>
    private static string SanitizeId(string id)
    {
        // A blank id becomes "", which then flows into the manifest, contract and routing
        // subdomain.
        if (string.IsNullOrWhiteSpace(id))
        {
            return "";
        }

        // Lowercases and maps every character other than a letter, digit, '-' or '_' to '-': "My
        // App.v2" becomes "my-app-v2". char.IsLetterOrDigit is Unicode-aware, so non-ASCII letters
        // pass through unchanged.
        return new string(id.Trim().ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-')
            .ToArray());
    }

    /// <summary>
    /// Substitutes the catalog template placeholders: a <c>container_name</c> holding
    /// "{{APP_ID}}" becomes "melnevex-${MELNEVEX_SUBDOMAIN}" (plus any remaining suffix);
    /// "{{APP_DATA_DIR}}" becomes "${MELNEVEX_DATA_DIR}"; any remaining "{{APP_ID}}" becomes the
    /// app id. "{{HOST_PORT}}" is left as is.
    ///
    /// Any OTHER "{{...}}" placeholder is a hard error rather than being left in the synthesized
    /// compose.
    /// </summary>
    private static string TransformCompose(string template, string appId, string catalogAppId)
    {
        // CRLF is normalized first so line checks see no trailing '\r' and the output uses LF
        // only.
        var lines = template.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var trimmed = line.TrimStart();
            // Checked after TrimStart, so a container_name at any nesting depth is rewritten.
            if (trimmed.StartsWith("container_name:"))
            {
                var value = trimmed["container_name:".Length..].Trim();
                if (value.Contains("{{APP_ID}}", StringComparison.Ordinal))
                {
                    var unquoted = value.Trim('"', '\'');
                    var suffix = unquoted.Replace("{{APP_ID}}", "", StringComparison.Ordinal);
                    // Example: container_name: "{{APP_ID}}-db" has value "{{APP_ID}}-db" and
                    // suffix "-db"; slicing off value.Length keeps the indent and key, giving
                    // container_name: melnevex-${MELNEVEX_SUBDOMAIN}-db with the quotes dropped. This
                    // runs before the global replace, so container names follow the subdomain
                    // rather than the app id.
                    lines[i] = line.TrimEnd()[..^value.Length] + "melnevex-${MELNEVEX_SUBDOMAIN}" + suffix;
                }
            }
        }

        // Substitute the MelneVex generic data-dir placeholder with the lifecycle-injected host
        // data dir.
        var result = string.Join('\n', lines)
            .Replace("{{APP_DATA_DIR}}", "${MELNEVEX_DATA_DIR}", StringComparison.Ordinal)
            // remaining APP_ID placeholders (paths/env values) become the app id itself
            .Replace("{{APP_ID}}", appId, StringComparison.Ordinal);

        // Only word-character placeholders are matched, and only after substitution, so whatever
        // is left besides HOST_PORT (for example "{{DB_PASSWORD}}") throws.
        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex
                     .Matches(result, @"\{\{(\w+)\}\}"))
        {
            var placeholder = match.Groups[1].Value;
            if (!placeholder.Equals("HOST_PORT", StringComparison.Ordinal)) // host port stays as is
            {
                // Reports only the first unsupported placeholder found in the text.
                throw new InvalidOperationException(
                    $"Catalog app '{catalogAppId}': compose template uses unsupported " +
                    $"placeholder '{{{{{placeholder}}}}}' — only APP_ID, APP_DATA_DIR and HOST_PORT " +
                    "are supported by materialization.");
            }
        }

        return result;
    }

    /// <summary>
    /// Extracts the first <c>image:</c> line's value from the compose string. Returns
    /// <c>null</c> when that value is empty or compose carries none.
    /// </summary>
    private static string? ExtractImage(string compose)
    {
        // The first image line in text order wins, so in a multi-service compose the first listed
        // service's image becomes the contract image.
        foreach (var line in compose.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("image:", StringComparison.Ordinal))
            {
                var img = trimmed["image:".Length..].Trim().Trim('"', '\'');
                // Quotes are stripped, so image: "nginx:1.27" gives nginx:1.27; an empty value
                // returns null, which BuildPackageFiles turns into an error.
                return string.IsNullOrWhiteSpace(img) ? null : img;
            }
        }
        return null;
    }

    private static Dictionary<string, string> BuildPackageFiles(AppManifest entry)
    {
        // The sanitized id is used for every generated file, for the routing subdomain and for the
        // {{APP_ID}} replacement; the raw id appears only in error messages.
        var appId = SanitizeId(entry.AppId);
        var version = string.IsNullOrWhiteSpace(entry.Version) ? "0.1.0" : entry.Version.Trim();

        // A null template becomes "", which has no image line and therefore fails on the check
        // below.
        var compose = TransformCompose(entry.ComposeTemplate ?? "", appId, entry.AppId);

        // The compose contract names the image, so fail early with an actionable message
        // when the template has none.
        var image = ExtractImage(compose)
            ?? throw new InvalidOperationException(
                $"Catalog app '{entry.AppId}': no image: line found in its compose template.");

        // Resolve the real internal port from the compose template before falling back to the
        // optional DefaultPort hint — see ResolveInternalPort's doc.
        var internalPort = ResolveInternalPort(compose, entry.DefaultPort);

        // Publisher is fixed, a blank category falls back to "Other", and a null description
        // becomes "" so the key is still written; null Tags are omitted.
        var manifest = new MaterializedManifest
        {
            AppId = appId,
            Name = string.IsNullOrWhiteSpace(entry.Name) ? appId : entry.Name,
            Version = version,
            Publisher = "melnevex-catalog",
            Category = string.IsNullOrWhiteSpace(entry.Category) ? "Other" : entry.Category,
            Tags = entry.Tags,
            Description = entry.Description ?? "",
            Entry = new MaterializedEntry(),
            Ports = new MaterializedPorts { Internal = internalPort },
            Routing = new MaterializedRouting { Subdomain = appId }
        };

        var configSchema = new MaterializedConfigSchema { AppId = appId };

        // Of the required names, MELNEVEX_SUBDOMAIN and MELNEVEX_DATA_DIR are the variables
        // TransformCompose writes into the compose.
        var contract = new MaterializedContract
        {
            AppId = appId,
            Image = image,
            Env = new MaterializedContractEnv
            {
                Required = new List<string>
                {
                    "MELNEVEX_SUBDOMAIN",
                    "MELNEVEX_BASE_DOMAIN",
                    "MELNEVEX_DATA_DIR"
                }
            }
        };

        // WhenWritingNull omits null Tags and the null Sso, while empty lists are still written.
        var jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        // Keys become the zip entry names, and the manifest's entry fields and the contract's
        // composeFile refer to them.
        return new Dictionary<string, string>
        {
            ["manifest.json"] = JsonSerializer.Serialize(manifest, jsonOptions),
            ["config-schema.json"] = JsonSerializer.Serialize(configSchema, jsonOptions),
            ["compose.yaml"] = compose,
            ["compose.contract.json"] = JsonSerializer.Serialize(contract, jsonOptions)
        };
    }

    /// <summary>
    /// Zips the package files in ordinal name order, each written as UTF-8 without a BOM.
    /// </summary>
    private static byte[] BuildPackageZip(Dictionary<string, string> files)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps output usable after the archive is disposed, and the archive must close
        // before ToArray because the zip's central directory is written on dispose.
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Ordinal order fixes the entries as compose.contract.json, compose.yaml,
            // config-schema.json and then manifest.json.
            foreach (var (name, content) in files.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                var entry = archive.CreateEntry(name);
                // Disposing the writer each iteration closes the entry stream before the next
                // CreateEntry, since create mode allows only one open entry at a time.
                using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                writer.Write(content);
            }
        }

        return output.ToArray();
    }
}
