/*
 * Restart behaviour for an app: never, only on failure, or always.
 */
namespace MelneVex.Platform.Domain.ValueObjects;

public enum AppRestartPolicy
{
    None = 0,
    OnFailure = 1,
    Always = 2
}
