/*
 * The local package store ("My apps") on disk. Each app has a folder under RootPath holding the
 * extracted files of its current version (manifest.json, config-schema.json, compose files, icon,
 * description), a CURRENT marker naming that version, and archive/{version}/package.{ext} with the
 * original package file of every saved version, so an older version can be installed or made
 * current again. Saving a package extracts it, validates it (Gate 2) and archives it.
 */
using System.Text.Json;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// File-system store of uploaded app packages with per-version archives.
/// </summary>
public sealed class AppPackageStore
{
    private const string CurrentMarker = "CURRENT";
    private const string ArchiveDir = "archive";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly PackageParser _parser;
    private readonly AppPackageValidator _validator;
    private readonly ILogger<AppPackageStore> _logger;
    private readonly object _lock = new();

    public AppPackageStore(
        PackageParser parser,
        AppPackageValidator validator,
        IConfiguration configuration,
        ILogger<AppPackageStore> logger)
    {
        _parser = parser;
        _validator = validator;
        _logger = logger;
        RootPath = configuration["AppStore:PackagesPath"]
            ?? Path.Combine(configuration["MelneVex:DataPath"] ?? "/data/melnevex", "my-apps");
        Directory.CreateDirectory(RootPath);
    }

    /// <summary>Folder holding one sub-folder per app.</summary>
    public string RootPath { get; }

    /// <summary>Every app with a readable current version, in folder order.</summary>
    public IReadOnlyList<PlatformAppDefinition> List()
    {
        var result = new List<PlatformAppDefinition>();
        if (!Directory.Exists(RootPath)) return result;
        foreach (var dir in Directory.EnumerateDirectories(RootPath))
        {
            var name = Path.GetFileName(dir);
            if (name.StartsWith('.')) continue;
            var def = Get(name);
            if (def is not null) result.Add(def);
        }
        return result;
    }

    /// <summary>The current version of an app, or null when the store doesn't hold it.</summary>
    public PlatformAppDefinition? Get(string appId)
    {
        if (!IsSafeSegment(appId)) return null;
        var dir = Path.Combine(RootPath, appId);
        return LoadFromDir(dir, FindArchivedPackage(appId, ReadCurrentVersion(appId)));
    }

    /// <summary>
    /// The package to install: the current version when <paramref name="version"/> is null or the
    /// current one, otherwise that archived version extracted into a staging folder.
    /// </summary>
    public PlatformAppDefinition? GetForInstall(string appId, string? version)
    {
        var current = Get(appId);
        if (string.IsNullOrEmpty(version) || (current is not null && current.Manifest.Version == version))
            return current;
        if (!IsSafeSegment(version)) return null;
        var package = FindArchivedPackage(appId, version);
        if (package is null) return null;
        var staging = Path.Combine(RootPath, ".versions", appId, version);
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        return _parser.ExtractAsync(package, staging, AppSource.MyApps).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Makes an archived version current again (re-extracts it and moves the CURRENT marker).
    /// Null when that version isn't archived.
    /// </summary>
    public PlatformAppDefinition? SetCurrentVersion(string appId, string version)
    {
        if (!IsSafeSegment(appId) || !IsSafeSegment(version)) return null;
        var package = FindArchivedPackage(appId, version);
        if (package is null) return null;
        lock (_lock)
        {
            var def = ExtractAsCurrent(appId, package).GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(RootPath, appId, CurrentMarker), version);
            _logger.LogInformation("[AppPackageStore] {App}: current version set to {Version}", appId, version);
            return def;
        }
    }

    /// <summary>
    /// Saves an uploaded package: extracts and validates it, archives the package file under its
    /// version and makes it the current version. Throws <see cref="PackageValidationException"/>
    /// when validation fails and <see cref="AppVersionAlreadyExistsException"/> when that version
    /// is already stored.
    /// </summary>
    public async Task<PlatformAppDefinition> SavePackageFromStreamAsync(string fileName, Stream content, CancellationToken ct = default)
    {
        var ext = PackageExtension(fileName);
        var stagingDir = Path.Combine(RootPath, $".upload-{Guid.NewGuid():N}");
        Directory.CreateDirectory(stagingDir);
        try
        {
            var stagedPackage = Path.Combine(stagingDir, "package" + ext);
            await using (var fs = File.Create(stagedPackage))
                await content.CopyToAsync(fs, ct);

            var extracted = await _parser.ExtractAsync(stagedPackage, Path.Combine(stagingDir, "files"), AppSource.MyApps);
            var composeText = File.Exists(extracted.ComposeTemplatePath)
                ? await File.ReadAllTextAsync(extracted.ComposeTemplatePath, ct)
                : "";
            var validation = _validator.Validate(new ExtractedAppPackage
            {
                Manifest = extracted.Manifest,
                ConfigSchema = extracted.Schema,
                ComposeTemplate = composeText,
            });
            if (!validation.Valid)
            {
                throw new PackageValidationException(
                    $"Package {fileName} failed validation: {string.Join("; ", validation.Errors)}",
                    validation.Errors, validation.Warnings);
            }

            var appId = extracted.Manifest.AppId;
            var version = extracted.Manifest.Version;
            lock (_lock)
            {
                var versionDir = Path.Combine(RootPath, appId, ArchiveDir, version);
                if (Directory.Exists(versionDir))
                    throw new AppVersionAlreadyExistsException(appId, version);
                Directory.CreateDirectory(versionDir);
                File.Move(stagedPackage, Path.Combine(versionDir, "package" + ext));
            }

            var def = await ExtractAsCurrent(appId, Path.Combine(RootPath, appId, ArchiveDir, version, "package" + ext));
            await File.WriteAllTextAsync(Path.Combine(RootPath, appId, CurrentMarker), version, ct);
            _logger.LogInformation("[AppPackageStore] saved {App} v{Version} ({Warnings} warning(s))",
                appId, version, validation.Warnings.Count);
            return def;
        }
        finally
        {
            try { Directory.Delete(stagingDir, recursive: true); } catch { }
        }
    }

    /// <summary>Replaces the extracted files of the app folder (archive and marker stay) with the
    /// contents of <paramref name="packagePath"/>.</summary>
    private async Task<PlatformAppDefinition> ExtractAsCurrent(string appId, string packagePath)
    {
        var dir = Path.Combine(RootPath, appId);
        Directory.CreateDirectory(dir);
        foreach (var file in Directory.EnumerateFiles(dir))
        {
            if (Path.GetFileName(file) != CurrentMarker) File.Delete(file);
        }
        var def = await _parser.ExtractAsync(packagePath, dir, AppSource.MyApps);
        def.PackagePath = packagePath;
        return def;
    }

    /// <summary>Reads the extracted files of an app folder back into a definition.</summary>
    private static PlatformAppDefinition? LoadFromDir(string dir, string? packagePath)
    {
        var manifestPath = Path.Combine(dir, "manifest.json");
        var schemaPath = Path.Combine(dir, "config-schema.json");
        if (!File.Exists(manifestPath)) return null;
        AppManifest? manifest;
        ConfigSchema? schema;
        try
        {
            manifest = JsonSerializer.Deserialize<AppManifest>(File.ReadAllText(manifestPath), JsonOptions);
            schema = File.Exists(schemaPath)
                ? JsonSerializer.Deserialize<ConfigSchema>(File.ReadAllText(schemaPath), JsonOptions)
                : new ConfigSchema();
        }
        catch (JsonException)
        {
            return null;
        }
        if (manifest is null) return null;

        var def = new PlatformAppDefinition
        {
            Manifest = manifest,
            Schema = schema ?? new ConfigSchema(),
            PackagePath = packagePath ?? "",
            AppDir = dir,
            ManifestPath = manifestPath,
            SchemaPath = schemaPath,
            Source = AppSource.MyApps,
            InstalledAt = File.GetLastWriteTimeUtc(manifestPath),
        };
        var contract = Path.Combine(dir, "compose.contract.json");
        var compose = Path.Combine(dir, "compose.yaml");
        if (File.Exists(contract) && File.Exists(compose))
        {
            def.ContractPath = contract;
            def.ComposeFilePath = compose;
            def.ComposeTemplatePath = compose;
        }
        else
        {
            def.ComposeTemplatePath = Path.Combine(dir, "compose.yaml.template");
        }
        def.AppSettingsTemplatePath = ExistingOrNull(Path.Combine(dir, "appsettings.template.json"));
        def.ImageTarPath = ExistingOrNull(Path.Combine(dir, "image.tar"));
        def.IconPath = ExistingOrNull(Path.Combine(dir, "icon.svg")) ?? ExistingOrNull(Path.Combine(dir, "icon.png"));
        def.DescriptionPath = ExistingOrNull(Path.Combine(dir, "description.md")) ?? ExistingOrNull(Path.Combine(dir, "README.md"));
        return def;
    }

    private string? ReadCurrentVersion(string appId)
    {
        var marker = Path.Combine(RootPath, appId, CurrentMarker);
        return File.Exists(marker) ? File.ReadAllText(marker).Trim() : null;
    }

    private string? FindArchivedPackage(string appId, string? version)
    {
        if (string.IsNullOrEmpty(version)) return null;
        var dir = Path.Combine(RootPath, appId, ArchiveDir, version);
        return Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "package.*").FirstOrDefault()
            : null;
    }

    private static string? ExistingOrNull(string path) => File.Exists(path) ? path : null;

    /// <summary>The package file's archive extension (".zip", ".tar.gz" or ".tar").</summary>
    private static string PackageExtension(string fileName)
    {
        if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) return ".zip";
        if (fileName.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase)) return ".tar.gz";
        return ".tar";
    }

    /// <summary>An id or version is used as one path segment; anything that could leave the
    /// store folder is refused.</summary>
    private static bool IsSafeSegment(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && value != "." && value != "..";
}
