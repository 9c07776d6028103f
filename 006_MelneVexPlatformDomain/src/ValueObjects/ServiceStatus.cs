/*
 * Snapshot of one service's state, enabled flag, start time and main process.
 */
namespace MelneVex.Platform.Domain.ValueObjects;

public record ServiceStatus(
    string Name,
    string State,
    bool IsEnabled,
    DateTime? ActiveEnterTimestamp,
    string MainPID
);
