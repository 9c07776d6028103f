/*
 * Capitalised string statuses for a deployment job, with RolledBack alongside pending, running,
 * completed, failed and cancelled.
 */
namespace MelneVex.Platform.Domain.Entities
{
    public static class DeploymentJobStatus
    {
        public const string Pending = "Pending";
        public const string Running = "Running";
        public const string Completed = "Completed";
        public const string Failed = "Failed";
        public const string Cancelled = "Cancelled";
        public const string RolledBack = "RolledBack";
    }
}
