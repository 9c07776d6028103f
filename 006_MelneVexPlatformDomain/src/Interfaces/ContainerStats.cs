/*
 * Resource use of one container, with CPU and memory figures held as display strings.
 */
namespace MelneVex.Platform.Domain.Interfaces;

public record ContainerStats(
    string ContainerId,
    string CpuPercent,
    string MemoryUsage,
    string MemoryLimit,
    string MemoryPercent);
