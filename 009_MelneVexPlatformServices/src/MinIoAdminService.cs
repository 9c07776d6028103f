/*
 * IMinIoAdminService through the MinIO client (mc) inside the shared MinIO container: each call
 * sets the "local" alias with the root credentials (PlatformSecrets) and runs one or more
 * `mc admin` / `mc mb` / `mc rb` commands through the container engine's exec. The exit status of
 * each command is read back from a marker line, so a failed command becomes a failed result with
 * the command's output rather than an exception.
 */
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>MinIO user, policy and bucket administration for per-app provisioning.</summary>
public sealed class MinIoAdminService : IMinIoAdminService
{
    private const string ExitMarker = "__melnevex_rc=";
    private readonly IDockerRuntimeService _docker;
    private readonly IConfiguration _config;
    private readonly ILogger<MinIoAdminService> _logger;

    public MinIoAdminService(IDockerRuntimeService docker, IConfiguration config, ILogger<MinIoAdminService> logger)
    {
        _docker = docker;
        _config = config;
        _logger = logger;
    }

    /// <summary>Name of the shared MinIO container the commands run in.</summary>
    public string ContainerName => _config["Minio:ContainerName"] ?? MinioReconfigurer.DefaultMinioContainerName;

    public Task<MinIoAdminResult> CreateServiceAccountAsync(string svcUser, string svcSecret, CancellationToken ct) =>
        RunAsync(ct, $"mc admin user add local {Q(svcUser)} {Q(svcSecret)}");

    public Task<MinIoAdminResult> ApplyPolicyAsync(string policyName, string policyJson, CancellationToken ct)
    {
        // The policy travels as a here-document into a temp file, then mc reads it from there.
        var file = $"/tmp/melnevex-policy-{Guid.NewGuid():N}.json";
        return RunAsync(ct,
            $"cat > {file} <<'MELNEVEX_POLICY_EOF'\n{policyJson}\nMELNEVEX_POLICY_EOF",
            $"mc admin policy create local {Q(policyName)} {file}",
            $"rm -f {file}");
    }

    public Task<MinIoAdminResult> AttachPolicyAsync(string policyName, string svcUser, CancellationToken ct) =>
        RunAsync(ct, $"mc admin policy attach local {Q(policyName)} --user {Q(svcUser)}");

    public async Task<MinIoAdminResult> RemoveServiceAccountAsync(string svcUser, string policyName, string bucket, CancellationToken ct)
    {
        // Each step runs even if an earlier one failed (the object may already be gone); the
        // result is failed only when every step failed.
        var steps = new[]
        {
            await RunAsync(ct, $"mc admin user remove local {Q(svcUser)}"),
            await RunAsync(ct, $"mc admin policy remove local {Q(policyName)}"),
            string.IsNullOrEmpty(bucket) ? MinIoAdminResult.Ok() : await RunAsync(ct, $"mc rb --force local/{Q(bucket)}"),
        };
        var output = string.Join("\n", steps.Select(s => s.Output));
        return steps.Any(s => s.Success)
            ? MinIoAdminResult.Ok(output)
            : MinIoAdminResult.Fail(string.Join("; ", steps.Select(s => s.Error)), output);
    }

    public Task<MinIoAdminResult> MakeBucketAsync(string bucket, CancellationToken ct) =>
        RunAsync(ct, $"mc mb --ignore-existing local/{Q(bucket)}");

    /// <summary>Sets the alias, then runs the commands in order, stopping at the first failure.</summary>
    private async Task<MinIoAdminResult> RunAsync(CancellationToken ct, params string[] commands)
    {
        var user = PlatformSecrets.ResolveMinioRootUser(_config, _logger);
        var password = PlatformSecrets.ResolveMinioRootPassword(_config, _logger);
        var script = new List<string>
        {
            $"mc alias set local http://127.0.0.1:9000 {Q(user)} {Q(password)} >/dev/null || {{ echo {ExitMarker}$?; exit 0; }}",
        };
        foreach (var c in commands)
            script.Add($"{c} || {{ echo {ExitMarker}$?; exit 0; }}");
        script.Add($"echo {ExitMarker}0");

        string output;
        try
        {
            output = await _docker.ExecAsync(ContainerName, string.Join("\n", script), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "[MinIoAdmin] exec in {Container} failed", ContainerName);
            return MinIoAdminResult.Fail($"exec in {ContainerName} failed: {ex.Message}");
        }
        return ParseResult(output);
    }

    /// <summary>Reads the exit marker the script prints last; no marker counts as a failure.</summary>
    internal static MinIoAdminResult ParseResult(string output)
    {
        var idx = output.LastIndexOf(ExitMarker, StringComparison.Ordinal);
        if (idx < 0) return MinIoAdminResult.Fail("no exit status from mc", output);
        var body = output[..idx].TrimEnd();
        var codeText = new string(output[(idx + ExitMarker.Length)..].TakeWhile(char.IsDigit).ToArray());
        return codeText == "0"
            ? MinIoAdminResult.Ok(body)
            : MinIoAdminResult.Fail($"mc exited {codeText}", body);
    }

    /// <summary>Single-quotes one shell word.</summary>
    private static string Q(string value) => "'" + value.Replace("'", "'\\''") + "'";
}
