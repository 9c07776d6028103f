/*
 * Carries the outcome of one requirepass reconcile as an action plus an optional message. The
 * static factories build each case, and the reconciler switches on Action.
 */
namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Result of a platform-side Redis requirepass reconcile.
/// </summary>
public sealed record RedisRequirepassReconcileResult
{
    public RedisRequirepassReconcileAction Action { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Only Set and AlreadyMatched count as success; Skipped and Failed do not.
    /// </summary>
    public bool IsSuccess => Action is RedisRequirepassReconcileAction.AlreadyMatched
                                    or RedisRequirepassReconcileAction.Set;

    public static RedisRequirepassReconcileResult Set() =>
        new() { Action = RedisRequirepassReconcileAction.Set };

    public static RedisRequirepassReconcileResult AlreadyMatched() =>
        new() { Action = RedisRequirepassReconcileAction.AlreadyMatched };

    /// <summary>
    /// Skipped puts its reason in Error, which the reconciler logs on each retry.
    /// </summary>
    public static RedisRequirepassReconcileResult Skipped(string reason) =>
        new() { Action = RedisRequirepassReconcileAction.Skipped, Error = reason };

    public static RedisRequirepassReconcileResult Failed(string error) =>
        new() { Action = RedisRequirepassReconcileAction.Failed, Error = error };
}
