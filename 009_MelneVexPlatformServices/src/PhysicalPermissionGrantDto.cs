/*
 * Carries one operation identifier as an immutable positional record whose equality compares
 * values.
 */
namespace MelneVex.Platform.Services;

public record PhysicalPermissionGrantDto(string OperationId);
