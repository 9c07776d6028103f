/*
 * Groups the drift changes to act on: signatures newly missing or restored, and path failure
 * strings newly seen or cleared.
 */
namespace MelneVex.Platform.Services.Services.InfraInventory;

public sealed record InfraDriftDecision(
    IReadOnlyList<InfraDriftSignature> NewMissing,
    IReadOnlyList<InfraDriftSignature> ResolvedMissing,
    IReadOnlyList<string> NewPathFailures,
    IReadOnlyList<string> ResolvedPathFailures);
