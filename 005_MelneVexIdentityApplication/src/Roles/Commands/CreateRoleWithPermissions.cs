/*
 * Creates a role as the plain create-role command does, but can also grant permissions named by
 * code. After the same case-insensitive duplicate check per client scope, it builds the role. It
 * then maps each requested code to a permission id from the full permission list and grants that
 * permission before the role is added. One SaveChangesAsync call persists the role, after which a
 * ROLES.created event is published and the new id returned.
 */
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Application.Common.Events;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Permissions;
using MelneVex.Identity.Domain.Roles;
using MediatR;

using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Application.Roles.Commands;

/// <summary>
/// Command to create a new role with optional permissions.
/// </summary>
public sealed record CreateRoleCommandWithPermissions(
    string Name,
    string? ClientId,
    string? Description,
    List<string> PermissionCodes) : IRequest<Guid>, IAdminCommand
{
    public string RequiredPolicy => "RolesManage";
}

/// <summary>
/// Handler for CreateRoleCommandWithPermissions.
/// </summary>
public class CreateRoleCommandWithPermissionsHandler : IRequestHandler<CreateRoleCommandWithPermissions, Guid>
{
    private readonly IRoleRepository _roleRepository;
    private readonly IPermissionRepository _permissionRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly INatsEventPublisher _eventPublisher;
    private readonly ILogger<CreateRoleCommandWithPermissionsHandler> _logger;

    public CreateRoleCommandWithPermissionsHandler(
        IRoleRepository roleRepository,
        IPermissionRepository permissionRepository,
        IUnitOfWork unitOfWork,
        INatsEventPublisher eventPublisher,
        ILogger<CreateRoleCommandWithPermissionsHandler> logger)
    {
        _roleRepository = roleRepository;
        _permissionRepository = permissionRepository;
        _unitOfWork = unitOfWork;
        _eventPublisher = eventPublisher;
        _logger = logger;
    }

    public async Task<Guid> Handle(CreateRoleCommandWithPermissions request, CancellationToken cancellationToken)
    {
        var existingRoles = await _roleRepository.ListAsync(cancellationToken);
        var normalizedClientId = request.ClientId?.ToLowerInvariant();
        
        // The same scope rule applies as for the plain command: "Admin" with client "MyApp"
        // clashes with an existing "admin" for "myapp", while a null ClientId matches only global
        // roles.
        if (existingRoles.Any(r =>
            r.Name.Value.Equals(request.Name, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.ClientId, normalizedClientId, StringComparison.OrdinalIgnoreCase)))
        {
            var clientContext = string.IsNullOrEmpty(normalizedClientId) ? "global" : $"client '{normalizedClientId}'";
            throw new DomainException(
                "DUPLICATE_ROLE",
                $"A role with the name '{request.Name}' already exists in {clientContext}. Please use a different name.");
        }

        var roleName = RoleName.Of(request.Name);
        var role = Role.Create(roleName, request.ClientId, request.Description);

        // A null or empty code list skips the permission lookup entirely, so the role is created
        // with no permissions.
        if (request.PermissionCodes != null && request.PermissionCodes.Any())
        {
            var existingPermissions = await _permissionRepository.ListAsync(cancellationToken);
            // Keys use the default string comparer, so codes match case-sensitively. If two
            // permissions share a code, ToDictionary throws before the role is added or saved.
            var permissionMap = existingPermissions.ToDictionary(p => p.Code.Value, p => p.Id);

            foreach (var code in request.PermissionCodes)
            {
                // Codes with no matching permission are skipped without error. For example, with
                // codes "a" and "missing" where only "a" exists, exactly one permission is
                // granted.
                if (permissionMap.TryGetValue(code, out var permissionId))
                {
                    role.GrantPermission(permissionId);
                }
            }
        }

        _roleRepository.Add(role);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        
        _logger.LogInformation("[ROLE] Publishing ROLES.created for role: {RoleName}", role.Name.Value);
        // The event is published only after the save returns, so a failed save throws before
        // listeners hear about the role.
        await _eventPublisher.PublishAsync("ROLES.created", SsoEventDtoFactory.ToSsoSyncDto(role, "created"));

        return role.Id.Value;
    }
}
