/*
 * Immutable value records: one for an instance's health view and one pairing such a view with its
 * instance id; StoppedIntent defaults to false.
 */
using MelneVex.Platform.Services.Domain;

namespace MelneVex.Platform.Services.Services;

public readonly record struct InstanceHealthSnapshot(
    InstanceHealthState State,
    string? Reason,
    int RestartCountInWindow,
    DateTimeOffset? LastStartedAt,
    HealthObservation? LastObservation,
    DateTimeOffset UpdatedAt,
    bool StoppedIntent = false);

public readonly record struct InstanceHealthEntry(
    string InstanceId,
    InstanceHealthSnapshot Snapshot);
