namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Represents a platform-run application.
/// This is the structured view of an installed app.
/// </summary>
public sealed class PlatformAppDefinition
{
    /// <summary>
    /// App manifest.
    /// </summary>
    public AppManifest Manifest { get; set; } = new();

    /// <summary>
    /// Config schema. Empty schema if none was loaded.
    /// </summary>
    public ConfigSchema Schema { get; set; } = new();

    /// <summary>Path to the .melnevex package file.</summary>
    public string PackagePath { get; set; } = "";

    /// <summary>Path to the extracted app directory.</summary>
    public string AppDir { get; set; } = "";

    /// <summary>Path to manifest.json within the extracted package.</summary>
    public string ManifestPath { get; set; } = "";

    /// <summary>Path to config-schema.json within the extracted package.</summary>
    public string SchemaPath { get; set; } = "";

    /// <summary>
    /// Path to docker-compose.yml within the extracted app directory.
    /// May be null if the file doesn't exist.
    /// </summary>
    public string? ComposeFilePath { get; set; }

    /// <summary>
    /// Path to the contract file at the package root, or null if this is
    /// not a contract-based app.
    /// </summary>
    public string? ContractPath { get; set; }

    /// <summary>
    /// Path to docker-compose.yml.template at the package root. Empty if
    /// not a contract-based app.
    /// </summary>
    public string ComposeTemplatePath { get; set; } = "";

    /// <summary>
    /// Path to the app settings template at the package root, or null.
    /// </summary>
    public string? AppSettingsTemplatePath { get; set; }

    /// <summary>
    /// Path to app-image.tar at the package root, when the package bundles an image.
    /// </summary>
    public string? ImageTarPath { get; set; }

    /// <summary>
    /// Path to icon.png at the package root. Used to render the app card.
    /// </summary>
    public string? IconPath { get; set; }

    /// <summary>
    /// Path to description.md at the package root. Contains human-readable
    /// long-form description.
    /// </summary>
    public string? DescriptionPath { get; set; }

    /// <summary>
    /// True when <see cref="ContractPath"/> is non-empty, i.e. this app was
    /// built on the platform contract.
    /// </summary>
    public bool IsContractBased => !string.IsNullOrEmpty(ContractPath);

    /// <summary>
    /// True when <see cref="Schema"/>.Sso.Enabled is true.
    /// </summary>
    public bool RequiresSso => Schema.Sso.Enabled;

    /// <summary>
    /// Platform-managed client_id for this app. Null until the app has been
    /// registered.
    /// </summary>
    public string? SsoClientId { get; set; }

    /// <summary>
    /// Platform-managed client_secret for this app, plaintext.
    /// </summary>
    public string? SsoClientSecret { get; set; }

    /// <summary>Where this app came from.</summary>
    public AppSource Source { get; set; } = AppSource.MyApps;

    /// <summary>When this app was installed or created.</summary>
    public DateTimeOffset InstalledAt { get; set; } = DateTimeOffset.UtcNow;
}
