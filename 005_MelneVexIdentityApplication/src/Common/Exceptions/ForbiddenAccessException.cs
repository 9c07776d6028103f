/*
 * Thrown by the admin-command check when the signed-in caller does not meet the policy that an
 * IAdminCommand names.
 */
namespace MelneVex.Identity.Application.Common.Exceptions;

public class ForbiddenAccessException : Exception
{
    public string Policy { get; }

    public ForbiddenAccessException(string policy)
        : base($"The current user does not satisfy the '{policy}' policy.")
    {
        Policy = policy;
    }
}
