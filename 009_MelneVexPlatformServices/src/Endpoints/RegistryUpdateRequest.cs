/*
 * Holds the request body shape for changing a registry.
 */
namespace MelneVex.Platform.Services.Endpoints;

public record RegistryUpdateRequest(string Registry);
