/*
 * Runs an instance's optional pre- or post-backup shell command inside its main container. Each
 * call re-reads the settings file from the compose directory and picks the command by the pre
 * flag. It then locates the container and executes the command through sh -c, with a ten-minute
 * limit linked to the caller's token.
 */
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

public interface IAppBackupHookExecutor
{
    /// <summary>
    /// Runs the instance's declared pre/post backup hook inside its main
    /// container (via docker exec). Returns success=false with output when no
    /// hook is declared — hooks are optional.
    /// </summary>
    Task<(bool Success, string Output)> RunHookAsync(string instanceId, bool pre, CancellationToken ct);
}

public sealed class AppBackupHookExecutor(
    IAppBackupInstanceLocator locator,
    IInstancePathResolver paths,
    IDockerRuntimeService docker,
    ILogger<AppBackupHookExecutor> logger) : IAppBackupHookExecutor
{
    public async Task<(bool Success, string Output)> RunHookAsync(string instanceId, bool pre, CancellationToken ct)
    {
        var composeDir = await paths.GetComposeDirAsync(instanceId);
        var env = AppBackupEnvFileReader.Read(Path.Combine(composeDir, ".env"));
        var command = pre ? env.BackupPreCommand : env.BackupPostCommand;
        // Success=false here means skipped, not failed. The settings file is read before this
        // check, so a missing file throws even when no hook would run.
        if (string.IsNullOrWhiteSpace(command)) return (false, "no hook declared");

        var container = await locator.FindMainContainerAsync(instanceId)
            ?? throw new InvalidOperationException($"Instance {instanceId} has no containers — cannot run its backup hook. Is the app installed?");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Hooks are for short maintenance tasks (purge/export) — bounded so a
        // hung hook cannot wedge a backup forever.
        timeout.CancelAfter(TimeSpan.FromMinutes(10));

        logger.LogInformation("Running {Hook} hook in {Container}", pre ? "pre-backup" : "post-backup", container.Name);
        var output = await docker.ExecAsync(container.Id, "sh -c " + Quote(command), timeout.Token);
        logger.LogInformation("Hook output: {Output}", output);
        return (true, output);
    }

    /// <summary>
    /// Wraps the command in single quotes and turns each embedded quote into '\'' (close, escaped
    /// quote, reopen), so sh -c receives it as one argument; echo 'hi' becomes 'echo '\''hi'\'''.
    /// </summary>
    private static string Quote(string s) => "'" + s.Replace("'", "'\\''") + "'";
}
