/*
 * Immutable records describing a PostgreSQL role's attributes, one server session, and the outcome
 * of reconciling a role. They hold data only, built with object initializers or, for the reconcile
 * result, through its four factory methods.
 */
namespace MelneVex.Platform.Services.Services;

public sealed record PostgresRolePrivileges()
{
    public string RoleName { get; init; } = string.Empty;
    public bool CanLogin { get; init; }
    public bool IsSuperuser { get; init; }
    public bool CanCreateDatabase { get; init; }
    public bool CanCreateRole { get; init; }
    public bool CanReplicate { get; init; }
    public long ConnectionLimit { get; init; } = -1;
    public DateTime? PasswordExpiry { get; init; }
}

public sealed record MelnevexRoleReconcileResult()
{
    public MelnevexRoleReconcileAction Action { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Only Created and PasswordUpdated count as success; Skipped also returns false here, even
    /// though its reason lands in Error just as Failed's message does.
    /// </summary>
    public bool IsSuccess => Action is MelnevexRoleReconcileAction.Created or MelnevexRoleReconcileAction.PasswordUpdated;

    public static MelnevexRoleReconcileResult Created() => new()
    {
        Action = MelnevexRoleReconcileAction.Created
    };

    public static MelnevexRoleReconcileResult PasswordUpdated() => new()
    {
        Action = MelnevexRoleReconcileAction.PasswordUpdated
    };

    public static MelnevexRoleReconcileResult Skipped(string reason) => new()
    {
        Action = MelnevexRoleReconcileAction.Skipped,
        Error = reason
    };

    public static MelnevexRoleReconcileResult Failed(string error) => new()
    {
        Action = MelnevexRoleReconcileAction.Failed,
        Error = error
    };
}

public sealed record PostgresConnection()
{
    public int Pid { get; init; }
    public string Database { get; init; } = string.Empty;
    public string UserName { get; init; } = string.Empty;
    public string ApplicationName { get; init; } = string.Empty;
    public string ClientAddress { get; init; } = string.Empty;
    public string State { get; init; } = string.Empty;
    public string Query { get; init; } = string.Empty;
    /// <summary>
    /// The text fields default to empty strings, so an unset value reads as empty rather than null.
    /// </summary>
    public DateTimeOffset QueryStart { get; init; }
}
