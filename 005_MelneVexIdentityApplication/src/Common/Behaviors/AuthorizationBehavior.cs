/*
 * The admin-command check: a request that implements IAdminCommand runs only when the caller of
 * the current HTTP request satisfies the policy it names or is the request's self-service user (a
 * user's own profile). Without an HTTP context (a background job, or a Blazor circuit whose page
 * already carries the [Authorize] policy) the request passes.
 */
using System.Security.Claims;
using MelneVex.Identity.Application.Common.Exceptions;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Application.Common.Behaviors;

public sealed class AuthorizationBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : notnull
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IAuthorizationService _authorizationService;
    private readonly ILogger<AuthorizationBehavior<TRequest, TResponse>> _logger;

    public AuthorizationBehavior(
        IHttpContextAccessor httpContextAccessor,
        IAuthorizationService authorizationService,
        ILogger<AuthorizationBehavior<TRequest, TResponse>> logger)
    {
        _httpContextAccessor = httpContextAccessor;
        _authorizationService = authorizationService;
        _logger = logger;
    }

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        if (request is IAdminCommand adminCommand && _httpContextAccessor.HttpContext?.User is { } user
            && !(adminCommand.SelfServiceUserId is { } self && user.FindFirst(ClaimTypes.NameIdentifier)?.Value == self.ToString()))
        {
            var result = await _authorizationService.AuthorizeAsync(user, null, adminCommand.RequiredPolicy);
            if (!result.Succeeded)
            {
                _logger.LogWarning("{RequestName} refused: caller {User} does not satisfy policy {Policy}",
                    typeof(TRequest).Name, user.Identity?.Name ?? "(anonymous)", adminCommand.RequiredPolicy);
                throw new ForbiddenAccessException(adminCommand.RequiredPolicy);
            }
        }

        return await next(cancellationToken);
    }
}
