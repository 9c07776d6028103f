/*
 * Numbered states that a licence request task can be in.
 */
namespace MelneVex.Platform.Domain.Entities;

public enum LicenseRequestTaskStatus
{
    Pending = 0,
    Completed = 1,
    Provisional = 3,
    Failed = 2,
    Cancelled = 3
}
