/*
 * String statuses for one phase of a native app's desired state, with Skipped as an outcome
 * separate from Succeeded and Failed.
 */
namespace MelneVex.Platform.Domain.Entities;

public static class NativeAppPhaseStatus
{
    public const string Pending = "Pending";
    public const string Running = "Running";
    public const string Succeeded = "Succeeded";
    public const string Failed = "Failed";
    public const string Skipped = "Skipped";
}
