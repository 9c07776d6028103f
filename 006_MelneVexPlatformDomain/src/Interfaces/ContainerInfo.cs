/*
 * Immutable description of one container, with status, state and ports held as plain strings.
 */
namespace MelneVex.Platform.Domain.Interfaces;

public record ContainerInfo(
    string ContainerId,
    string Name,
    string Image,
    string Status,
    string State,
    string Ports,
    DateTime Created);
