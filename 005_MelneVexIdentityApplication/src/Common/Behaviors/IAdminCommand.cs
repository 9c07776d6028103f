/*
 * Marks MediatR requests that need an admin policy, and each command supplies the policy name.
 */
using MelneVex.Identity.Application.Common.Exceptions;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Application.Common.Behaviors;

public interface IAdminCommand
{
    string RequiredPolicy { get; }

    /// <summary>The user whose own request passes without the policy (self-service); null for none.</summary>
    Guid? SelfServiceUserId => null;
}
