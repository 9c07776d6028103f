/*
 * Status of an external app; the explicit numbers keep stored values stable.
 */
namespace MelneVex.Platform.Domain.Entities;

public enum ExternalAppStatus
{
    Draft = 0,
    Ready = 1,
    Error = 2
}
