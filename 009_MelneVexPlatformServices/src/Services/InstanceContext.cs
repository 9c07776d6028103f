/*
 * Builds an immutable record for one app instance from validated identifiers and four host paths
 * supplied by an IInstancePathResolver; the domain name, in-container secrets path and compose
 * project name are computed from those values on every read.
 */
namespace MelneVex.Platform.Services.Services;

public sealed record InstanceContext
{
    public required string AppId { get; init; }
    public required string InstanceId { get; init; }
    public required string Subdomain { get; init; }
    public required string BaseDomain { get; init; }
    /// <summary>
    /// Subdomain "a" and base domain "b" give "a.b", and a with-expression changing either part
    /// changes this too.
    /// </summary>
    public string Fqdn => $"{Subdomain}.{BaseDomain}";
    public required string DataDir { get; init; }
    public required string ComposeDir { get; init; }
    public required string ConfigDir { get; init; }
    public required string SecretsHostPath { get; init; }
    public string ContainerSecretsPath => $"/run/secrets/melnevex/{InstanceId}";
    public string ComposeProjectName => $"melnevex-{InstanceId}";

    public static async Task<InstanceContext> CreateAsync(
        string appId,
        string instanceId,
        string subdomain,
        string baseDomain,
        IInstancePathResolver paths)
    {
        // Blank or whitespace-only values throw before any resolver call is made.
        if (string.IsNullOrWhiteSpace(appId))
            throw new ArgumentException("appId is required", nameof(appId));
        if (string.IsNullOrWhiteSpace(instanceId))
            throw new ArgumentException("instanceId is required", nameof(instanceId));
        if (string.IsNullOrWhiteSpace(subdomain))
            throw new ArgumentException("subdomain is required", nameof(subdomain));
        if (string.IsNullOrWhiteSpace(baseDomain))
            throw new ArgumentException("baseDomain is required", nameof(baseDomain));

        return new InstanceContext
        {
            AppId = appId,
            InstanceId = instanceId,
            Subdomain = subdomain,
            BaseDomain = baseDomain,
            DataDir = await paths.GetDataDirAsync(instanceId),
            ComposeDir = await paths.GetComposeDirAsync(instanceId),
            ConfigDir = await paths.GetConfigDirAsync(instanceId),
            SecretsHostPath = await paths.GetSecretsHostPathAsync(instanceId),
        };
    }
}
