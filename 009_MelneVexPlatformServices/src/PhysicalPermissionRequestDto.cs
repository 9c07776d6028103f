/*
 * Asks an operator to physically confirm the operation named by OperationId.
 */
namespace MelneVex.Platform.Services;

public record PhysicalPermissionRequestDto(string OperationId, string Description);
