/*
 * Exception carrying a message plus separate lists of validation errors and warnings.
 */
namespace MelneVex.Platform.Services.AppStore
{
    /// <summary>
    /// Thrown when an uploaded package fails validation. Carries ALL errors found, not just
    /// the first, so one failed upload reports every problem at once.
    /// </summary>
    public sealed class PackageValidationException : Exception
    {
        public IReadOnlyList<string> Errors { get; }
        public IReadOnlyList<string> Warnings { get; }

        public PackageValidationException(string message, List<string> errors, List<string> warnings)
            : base(message)
        {
            // The lists are stored by reference, not copied, so later changes made by the caller
            // show through Errors and Warnings.
            Errors = errors;
            Warnings = warnings;
        }
    }
}
