/*
 * Exit code and captured output of a shell command; only exit code zero counts as success.
 */
namespace MelneVex.Platform.Domain.ValueObjects;

public record CommandResult(int ExitCode, string StandardOutput, string StandardError)
{
    public bool IsSuccess => ExitCode == 0;
}
