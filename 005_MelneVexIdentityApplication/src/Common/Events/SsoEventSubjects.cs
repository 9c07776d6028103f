/*
 * Collects the stream and subject names in one place as constants, so that publishers and
 * responders match on exactly the same strings.
 */
namespace MelneVex.Identity.Application.Common.Events;

/// <summary>
/// JetStream subject names for SSO identity events, published on the
/// SSO_EVENTS stream.
///
/// Subjects:
///
///   ROLES.list                RPC: returns the current role list.
///   ROLES.created             Published when a new role is created.
///   ROLES.updated             Published when a role is updated.
///   ROLES.deleted             Published when a role is deleted.
///
///   USERS.list                RPC: returns the current user list.
///   USERS.created             Published when a new user is created.
///   USERS.updated             Published when a user is updated.
///   USERS.deleted             Published when a user is deleted.
/// </summary>
public static class SsoEventSubjects
{
    /// <summary>
    /// These values are wire names, so renaming one changes what gets published, and any consumer
    /// still matching the old string stops receiving it.
    /// </summary>
    public const string StreamName = "SSO_EVENTS";

    /// <summary>
    /// Every subject follows the form ENTITY.action, and the role and user groups must keep the
    /// same suffixes.
    /// </summary>
    public const string RolesList = "ROLES.list";
    public const string RolesCreated = "ROLES.created";
    public const string RolesUpdated = "ROLES.updated";
    public const string RolesDeleted = "ROLES.deleted";

    public const string UsersList = "USERS.list";
    public const string UsersCreated = "USERS.created";
    public const string UsersUpdated = "USERS.updated";
    public const string UsersDeleted = "USERS.deleted";
}
