/*
 * Three sets of capitalised string constants that together describe a reconcile event: the phase
 * it belongs to, the operation it performed and how it ended.
 */
namespace MelneVex.Platform.Domain.Entities;

/// <summary>
/// String constants naming the phase of a reconcile event.
/// </summary>
public static class ReconcileEventPhase
{
    public const string Preflight = "Preflight";
    public const string Provision = "Provision";
    public const string Validate = "Validate";
    public const string Start = "Start";
    public const string Cleanup = "Cleanup";
}

/// <summary>
/// Running, Succeeded, Failed and Skipped use the same spellings as NativeAppPhaseStatus; NoOp is
/// added here.
/// </summary>
public static class ReconcileEventStatus
{
    public const string Skipped = "Skipped";
    public const string Running = "Running";
    public const string Succeeded = "Succeeded";
    public const string Failed = "Failed";
    public const string NoOp = "NoOp";
}

public static class ReconcileEventOperation
{
    public const string Check = "Check";
    public const string Apply = "Apply";
    public const string Verify = "Verify";
    public const string Rollback = "Rollback";
}
