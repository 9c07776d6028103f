using System.Collections.Generic;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Describes a platform service that an app can be bound to (e.g. PostgreSQL, Authentik SSO).
/// </summary>
public class ServiceTemplate
{
    /// <summary>Unique identifier, e.g. "postgres", "authentik".</summary>
    public string Id { get; set; } = "";

    /// <summary>Human-readable name shown in the Store UI.</summary>
    public string DisplayName { get; set; } = "";

    /// <summary>Emoji icon for catalog display.</summary>
    public string Icon { get; set; } = "";

    /// <summary>One-line marketing description.</summary>
    public string Description { get; set; } = "";

    /// <summary>Docker image used by this service (e.g. "postgres:16-alpine").</summary>
    public string DefaultImage { get; set; } = "";

    /// <summary>Default port the service listens on.</summary>
    public int DefaultPort { get; set; }

    /// <summary>
    /// Environment variables that are exposed/injected into the consuming app.
    /// Key = env var name as might appear in an app's compose file (e.g. POSTGRES_HOST).
    /// </summary>
    public Dictionary<string, string> ExposedEnvVars { get; set; } = new();

    /// <summary>
    /// Credentials that must be provisioned when binding.
    /// Key = credential name (e.g. username/password), value = description.
    /// </summary>
    public Dictionary<string, string> Credentials { get; set; } = new();

    /// <summary>
    /// Docker Compose fragment for a production-style setup (SSL, env vars, volumes).
    /// Used as templates in the Code page when binding a service.
    /// </summary>
    public string ComposeSnippet { get; set; } = "";
}

/// <summary>
/// The resolved, consumable form of a single service binding for a given app.
/// </summary>
public class ResolvedServiceBinding
{
    /// <summary>Service template ID this binding refers to.</summary>
    public string ServiceId { get; set; } = "";

    /// <summary>Human-readable service name.</summary>
    public string ServiceName { get; set; } = "";

    /// <summary>
    /// Actual credential values resolved from the vault or service container.
    /// Safe to expose to the app environment; never logged.
    /// </summary>
    public Dictionary<string, string> Credentials { get; set; } = new();

    /// <summary>
    /// Environment variables the app should inject/wire up.
    /// Key = env var name in the consuming app, value = resolved value or description.
    /// </summary>
    public Dictionary<string, string> EnvVars { get; set; } = new();

    /// <summary>Compose fragment updated with live credentials for copy-paste.</summary>
    public string ComposeSnippet { get; set; } = "";
}
