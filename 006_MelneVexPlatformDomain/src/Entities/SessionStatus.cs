/*
 * Lower-case string statuses for a session, unlike the capitalised job statuses, so comparisons
 * must use these exact spellings.
 */
namespace MelneVex.Platform.Domain.Entities
{
    public static class SessionStatus
    {
        public const string Running = "running";
        public const string Paused = "paused";
        public const string Failed = "failed";
        public const string Completed = "completed";
    }
}
