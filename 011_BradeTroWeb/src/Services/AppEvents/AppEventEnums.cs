/*
 * The small enums of the app-event pipeline: the per-app relay policy mode, why and in which state
 * a violation was recorded, what the NATS consumer does with a handled message, the state of a
 * feedback grant recipe, and the lifecycle of a feedback submission. Stored values use the names.
 */
namespace BradeTro.Web.Services.AppEvents;

/// <summary>Enforce drops events from unknown instances; Observe records them and delivers anyway.</summary>
public enum AppEventPolicyMode
{
    Enforce,
    Observe,
}

/// <summary>Why an app event was dead-lettered.</summary>
public enum AppEventViolationReason
{
    MalformedPayload,
    DuplicateEventId,
    UnknownInstance,
    InstanceNotRunning,
    VerificationFailed,
    IngestFailed,
}

/// <summary>Review state of a recorded violation.</summary>
public enum AppEventViolationStatus
{
    Open,
    Replayed,
    Dismissed,
}

/// <summary>What the subscriber does with the message after the handler ran.</summary>
public enum AppEventMessageAction
{
    /// <summary>Acknowledge: handled, or permanently rejected.</summary>
    Ack,
    /// <summary>Negative-acknowledge so the message is delivered again.</summary>
    Retry,
}

/// <summary>How far a source app's feedback relay to the aggregator is set up.</summary>
public enum RecipeState
{
    NotInstalled,
    NotEnabled,
    Partial,
    Active,
}

/// <summary>Lifecycle of a feedback submission tracked from the source app.</summary>
public enum FeedbackStatus
{
    Submitted,
    Ticketed,
    Resolved,
    Closed,
}
