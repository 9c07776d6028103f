/*
 * Renames, moves or re-describes one department and saves it, but first refuses any new parent
 * that is the department itself or one of its descendants. The handler loads the department and
 * walks up from the requested parent with one repository lookup per level. Only if no loop is
 * found does it call the entity's Update, mark the entity updated in the repository, and commit
 * through the unit of work.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Departments;
using MediatR;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Application.Departments.Commands.UpdateDepartment;

/// <summary>
/// Updates a department's name/parent/description. Pass ParentId = null to move it to root.
/// Cycle detection walks up from the target parent with a safety cap.
/// </summary>
public sealed record UpdateDepartmentCommand(
    Guid Id,
    string Name,
    Guid? ParentId,
    string? Description) : ICommand<Unit>;

public class UpdateDepartmentCommandHandler : IRequestHandler<UpdateDepartmentCommand, Unit>
{
    private readonly IDepartmentRepository _departmentRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger<UpdateDepartmentCommandHandler> _logger;

    public UpdateDepartmentCommandHandler(
        IDepartmentRepository departmentRepository,
        IUnitOfWork unitOfWork,
        ILogger<UpdateDepartmentCommandHandler> logger)
    {
        _departmentRepository = departmentRepository;
        _unitOfWork = unitOfWork;
        _logger = logger;
    }

    public async Task<Unit> Handle(UpdateDepartmentCommand request, CancellationToken cancellationToken)
    {
        var department = await _departmentRepository.GetByIdAsync(
            DepartmentId.From(request.Id), cancellationToken);

        if (department is null)
            throw new DomainException("DEPARTMENT_NOT_FOUND", "Department not found.");

        // A null ParentId makes the department a root and skips the loop check entirely.
        var parentId = request.ParentId is { } pid ? DepartmentId.From(pid) : null;

        // Cycle detection: walk up from parentId; if we ever see `request.Id`, that's a cycle.
        if (parentId is not null)
        {
            var ancestor = parentId;
            var guard = 0;
            // Example: with C under B under A, moving A under C visits C, then B, then A, which
            // matches and throws. The walk also ends at a root, at an id that no longer loads, or
            // silently after 100 steps.
            while (ancestor is not null && guard++ < 100)
            {
                if (ancestor.Value == department.Id.Value)
                    throw new DomainException("DEPARTMENT_CYCLE", "A department cannot be its own ancestor.");

                var a = await _departmentRepository.GetByIdAsync(ancestor, cancellationToken);
                ancestor = a?.ParentId;
            }
        }

        // Changes are made only after the check, so a rejected move leaves the entity untouched
        // and nothing is saved.
        department.Update(request.Name, parentId, request.Description);
        _departmentRepository.Update(department);

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "[DEPARTMENT] Updated department {Id} → {Name}", request.Id, request.Name);

        return Unit.Value;
    }
}
