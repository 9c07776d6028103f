using MelneVex.Platform.Domain.Entities;

namespace MelneVex.Platform.Services.Services.InstanceOperations;

/// <summary>
/// Thrown when an operation is started on an instance that already has a conflicting
/// operation running.
/// </summary>
public sealed class InstanceOperationConflictException : Exception
{
    /// <summary>
    /// The instance id.
    /// </summary>
    public string InstanceId { get; }

    /// <summary>
    /// The operation type that is already in flight.
    /// </summary>
    public InstanceOperationType InFlight { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="InstanceOperationConflictException"/> class.
    /// </summary>
    /// <param name="instanceId">The instance id.</param>
    /// <param name="inFlight">The operation type already in flight.</param>
    public InstanceOperationConflictException(string instanceId, InstanceOperationType inFlight)
        : base($"Instance '{instanceId}' has an operation in flight ({inFlight}). " +
               "Wait for it to finish before starting another one.")
    {
        InstanceId = instanceId;
        InFlight = inFlight;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InstanceOperationConflictException"/> class.
    /// </summary>
    /// <param name="instanceId">The instance id.</param>
    /// <param name="inFlight">The operation type already in flight.</param>
    /// <param name="inner">The inner exception.</param>
    public InstanceOperationConflictException(string instanceId, InstanceOperationType inFlight, Exception inner)
        : base($"Instance '{instanceId}' has an operation in flight ({inFlight}). " +
               "Wait for it to finish before starting another one.", inner)
    {
        InstanceId = instanceId;
        InFlight = inFlight;
    }
}
