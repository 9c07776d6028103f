/*
 * Carries only the new password, so the record never names the user it applies to.
 */
namespace MelneVex.Platform.Services;

public record PostgresPasswordChangeRequest(string NewPassword);
