/*
 * String statuses for a native app's desired state: pending, applying, ready, failed and removed.
 */
namespace MelneVex.Platform.Domain.Entities;

public static class NativeAppDesiredStateStatus
{
    public const string Pending = "Pending";
    public const string Applying = "Applying";
    public const string Ready = "Ready";
    public const string Failed = "Failed";
    public const string Removed = "Removed";
}
