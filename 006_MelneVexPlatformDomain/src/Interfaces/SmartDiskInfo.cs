/*
 * SMART summary of one disk: device path, model, capacity, health text and a healthy flag.
 */
namespace MelneVex.Platform.Domain.Interfaces;

public record SmartDiskInfo(
    string Device,
    string Model,
    string Capacity,
    string HealthStatus,
    bool IsHealthy);
