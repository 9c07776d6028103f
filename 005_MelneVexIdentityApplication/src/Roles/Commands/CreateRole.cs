/*
 * Handles the create-role command. It loads every existing role and rejects a name already used in
 * the same client scope by throwing a DUPLICATE_ROLE DomainException. Otherwise it builds the role
 * from a RoleName value, adds it and saves through the unit of work. Only after the save does it
 * publish a ROLES.created sync event and return the new role's id.
 */
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Application.Common.Events;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Roles;
using MediatR;

using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Application.Roles.Commands;

/// <summary>
/// Command to create a new role.
/// </summary>
public sealed record CreateRoleCommand(
    string Name,
    string? ClientId,
    string? Description) : IRequest<Guid>, IAdminCommand
{
    public string RequiredPolicy => "RolesManage";
}

/// <summary>
/// Handler for CreateRoleCommand.
/// </summary>
public class CreateRoleCommandHandler : IRequestHandler<CreateRoleCommand, Guid>
{
    private readonly IRoleRepository _roleRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly INatsEventPublisher _eventPublisher;
    private readonly ILogger<CreateRoleCommandHandler> _logger;

    public CreateRoleCommandHandler(
        IRoleRepository roleRepository,
        IUnitOfWork unitOfWork,
        INatsEventPublisher eventPublisher,
        ILogger<CreateRoleCommandHandler> logger)
    {
        _roleRepository = roleRepository;
        _unitOfWork = unitOfWork;
        _eventPublisher = eventPublisher;
        _logger = logger;
    }

    public async Task<Guid> Handle(CreateRoleCommand request, CancellationToken cancellationToken)
    {
        var existingRoles = await _roleRepository.ListAsync(cancellationToken);
        var normalizedClientId = request.ClientId?.ToLowerInvariant();
        
        // Name and client id are both compared case-insensitively, and a null ClientId matches
        // only another null, so a global role and a client role with the same name can coexist.
        // Example: an existing "admin" for client "myapp" blocks the request ("Admin", "MyApp").
        if (existingRoles.Any(r =>
            r.Name.Value.Equals(request.Name, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.ClientId, normalizedClientId, StringComparison.OrdinalIgnoreCase)))
        {
            // An empty ClientId is reported as global here, although it matches only roles whose
            // ClientId is also empty.
            var clientContext = string.IsNullOrEmpty(normalizedClientId) ? "global" : $"client '{normalizedClientId}'";
            throw new DomainException(
                "DUPLICATE_ROLE",
                $"A role with the name '{request.Name}' already exists in {clientContext}. Please use a different name.");
        }

        var roleName = RoleName.Of(request.Name);
        // The role keeps the ClientId exactly as sent; only the duplicate check uses the
        // lowercased copy.
        var role = Role.Create(roleName, request.ClientId, request.Description);

        _roleRepository.Add(role);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        
        _logger.LogInformation("[ROLE] Publishing ROLES.created for role: {RoleName}", role.Name.Value);
        await _eventPublisher.PublishAsync("ROLES.created", SsoEventDtoFactory.ToSsoSyncDto(role, "created"));

        return role.Id.Value;
    }
}
