/*
 * Kinds of operation run on an instance, the status a run can be in, and the run itself: one
 * ledger row that starts Running and ends Finished, Failed or Expired (when its heartbeat goes
 * stale).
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

public sealed class InstanceOperation
{
    private InstanceOperation() { }

    public Guid Id { get; private init; }
    public string InstanceId { get; private init; } = string.Empty;
    public InstanceOperationType Type { get; private init; }
    public InstanceOperationStatus Status { get; private set; }
    public bool PreserveSsoIdentity { get; private init; }
    public bool KeepData { get; private init; }
    public long? JobId { get; private init; }
    public string StartedBy { get; private init; } = string.Empty;
    public DateTimeOffset StartedAt { get; private init; }
    public DateTimeOffset HeartbeatAt { get; private set; }
    public DateTimeOffset? FinishedAt { get; private set; }

    /// <summary>A new running operation, started and heartbeated now.</summary>
    public static InstanceOperation Begin(string instanceId, InstanceOperationType type, bool preserveSsoIdentity,
        bool keepData, string startedBy, long? jobId = null)
    {
        var now = DateTimeOffset.UtcNow;
        return new InstanceOperation
        {
            Id = Guid.NewGuid(),
            InstanceId = instanceId,
            Type = type,
            Status = InstanceOperationStatus.Running,
            PreserveSsoIdentity = preserveSsoIdentity,
            KeepData = keepData,
            JobId = jobId,
            StartedBy = startedBy,
            StartedAt = now,
            HeartbeatAt = now
        };
    }

    /// <summary>Rebuilds an operation from its stored row.</summary>
    public static InstanceOperation Rehydrate(Guid Id, string InstanceId, InstanceOperationType Type,
        InstanceOperationStatus Status, bool PreserveSsoIdentity, bool KeepData, long? JobId, string StartedBy,
        DateTimeOffset StartedAt, DateTimeOffset HeartbeatAt, DateTimeOffset? FinishedAt)
        => new()
        {
            Id = Id,
            InstanceId = InstanceId,
            Type = Type,
            Status = Status,
            PreserveSsoIdentity = PreserveSsoIdentity,
            KeepData = KeepData,
            JobId = JobId,
            StartedBy = StartedBy,
            StartedAt = StartedAt,
            HeartbeatAt = HeartbeatAt,
            FinishedAt = FinishedAt
        };

    /// <summary>A running operation whose last heartbeat is older than <paramref name="staleAfter"/>.</summary>
    public bool IsStale(DateTimeOffset now, TimeSpan staleAfter)
        => Status == InstanceOperationStatus.Running && now - HeartbeatAt > staleAfter;

    public bool MarkFinished() => End(InstanceOperationStatus.Finished);

    public bool MarkFailed() => End(InstanceOperationStatus.Failed);

    public bool MarkExpired() => End(InstanceOperationStatus.Expired);

    /// <summary>Ends a running operation; returns false when it had already ended.</summary>
    private bool End(InstanceOperationStatus status)
    {
        if (Status != InstanceOperationStatus.Running) return false;
        var now = DateTimeOffset.UtcNow;
        Status = status;
        HeartbeatAt = now;
        FinishedAt = now;
        return true;
    }
}
