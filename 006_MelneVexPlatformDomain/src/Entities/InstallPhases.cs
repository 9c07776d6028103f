/*
 * Lower-case install phase names; they differ in case from the capitalised ReconcileEventPhase
 * names, so case-sensitive comparisons between the two never match.
 */
namespace MelneVex.Platform.Domain.Entities
{
    public static class InstallPhases
    {
        public const string Preflight = "preflight";
        public const string Provision = "provision";
        public const string Validate = "validate";
        public const string Start = "start";
        public const string Observe = "observe";
    }
}
