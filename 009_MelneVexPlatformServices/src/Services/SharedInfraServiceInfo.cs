namespace MelneVex.Platform.Services.Services;

/// <summary>Status and usage summary of one shared infrastructure service.</summary>
public sealed record SharedInfraServiceInfo(
    string ServiceType,
    string DisplayName,
    string Endpoint,
    SharedInfraStatus Status,
    DateTime? LastValidatedAt,
    string? LastValidationError,
    int AppsUsingCount,
    string StorageKind,
    string StorageDisplay);

/// <summary>Whether an operation on shared infrastructure is allowed, given the apps depending on it.</summary>
public sealed record InfraOperationSafety(
    bool HasDependentApps,
    int DependentAppCount,
    IReadOnlyList<string> DependentAppSlugs,
    InfraOperation Operation,
    bool Allowed,
    string Reason);
