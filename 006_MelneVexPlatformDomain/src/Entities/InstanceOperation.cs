/*
 * Kinds of operation run on an instance, and the status a run can be in.
 */
namespace MelneVex.Platform.Domain.Entities;

public enum InstanceOperationType
{
    Install = 0,
    Upgrade = 1,
    Reinstall = 2,
    Uninstall = 3
}

public enum InstanceOperationStatus
{
    Running = 0,
    Finished = 1,
    Failed = 2,
    Expired = 3
}
