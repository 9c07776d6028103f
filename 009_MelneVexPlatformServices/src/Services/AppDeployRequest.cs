namespace MelneVex.Platform.Services.Services;

/// <summary>
/// A business app submits this to register its deployment with MelneVex.
/// </summary>
/// <remarks>
/// Identity vs content: <see cref="AppId"/> is the content identity from
/// the app manifest (e.g. <c>billing</c>); <see cref="InstanceId"/>
/// is the deployment identity (e.g. <c>billing-a1b2c3d4</c>).
///
/// A compose-based deploy is described as ONE of two sources:
/// • Inline compose — <see cref="ComposeTemplate"/> set.
/// • Contract-based  — <see cref="ContractPath"/> + <see cref="EnvValues"/> non-null.
/// </remarks>
public class AppDeployRequest
{
    /// <summary>
    /// Instance identity (what gets deployed): the deployment id, e.g.
    /// <c>billing-a1b2c3d4</c>.
    /// </summary>
    public string InstanceId { get; set; }

    /// <summary>
    /// Content identity (what the manifest is): the template id, e.g. <c>billing</c>.
    /// Several instances may share one AppId.
    /// </summary>
    public string AppId { get; set; } = "";

    /// <summary>
    /// Path to the app's main Docker Compose YAML, used by the inline-compose path.
    /// </summary>
    public string ComposeTemplate { get; set; } = "";

    /// <summary>
    /// SSO auth type: "oidc" (modern OIDC), "caddy" (legacy Caddy auth — for
    /// apps too old to speak OIDC), or "none" (deploy with no SSO client;
    /// app handles its own authentication, e.g. consumer apps).
    /// </summary>
    public string AuthType { get; set; }

    /// <summary>App-specific variables that may map to Caddy routes.</summary>
    public Dictionary<string, string> Variables { get; set; }

    /// <summary>
    /// Optional subdomain label.
    /// </summary>
    public string? Subdomain { get; set; }

    /// <summary>
    /// Optional fully-qualified image reference of the consumer app.
    /// </summary>
    public string? Image { get; set; }

    /// <summary>
    /// Contract path: the contract authored by the consumer. When non-null together
    /// with <see cref="EnvValues"/>, this request takes the contract-based code path.
    /// </summary>
    public string? ContractPath { get; set; }

    /// <summary>
    /// Catalogue env values for the contract-based path.
    /// </summary>
    public IReadOnlyDictionary<string, string>? EnvValues { get; set; }

    /// <summary>
    /// Names of catalogue env vars that must be injected as secrets
    /// rather than inline environment.
    /// </summary>
    public IReadOnlyList<string>? EnvSecrets { get; set; }

    /// <summary>
    /// True when this request needs the contract-based code path.
    /// </summary>
    public bool IsContractBased => !string.IsNullOrEmpty(ContractPath) && EnvValues is not null;

    /// <summary>
    /// When true, a failed deployment keeps its resources in place so an operator can inspect it.
    /// </summary>
    public bool KeepOnFailure { get; set; }

    /// <summary>
    /// Declared platform-infra needs (e.g. <c>"postgres"</c>, <c>"redis"</c>).
    /// </summary>
    public IReadOnlyList<string>? InfraNeeds { get; set; }
}
