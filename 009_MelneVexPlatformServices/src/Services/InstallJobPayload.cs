/*
 * Holds a queued install's parameters; the worker stores this as JSON on the job row and
 * deserializes it back to run the install.
 */
namespace MelneVex.Platform.Services.Services;

public sealed record InstallJobPayload(
    string AppId,
    string Version,
    string ImageRef,
    string Subdomain,
    string BaseDomain,
    string InstanceId,
    bool Reinstall,
    IReadOnlyDictionary<string, string> FieldValues,
    bool KeepOnFailure = false,
    bool KeepData = false,
    string? PreviousVersion = null,
    string? PreviousImageRef = null);
