/*
 * One process of a service as ps shows it; PID, CPU share and memory (MB) are held as text.
 */
namespace MelneVex.Platform.Domain.Interfaces;

public record ProcessInfo(
    string Pid,
    string CpuPercent,
    string MemoryMb,
    string Command);
