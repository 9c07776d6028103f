/*
 * Immutable record of one interface's address, per-second traffic rates and cumulative byte
 * totals.
 */
namespace MelneVex.Platform.Domain.ValueObjects;

public record NetworkInterfaceStats(
    string Name,
    string IpAddress,
    long RxBytesPerSecond,
    long TxBytesPerSecond,
    long TotalRxBytes,
    long TotalTxBytes);
