/*
 * Deletes one department only if it has no direct child departments, then commits through the unit
 * of work and logs the removal. A missing department is not an error.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Departments;
using MediatR;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Application.Departments.Commands.DeleteDepartment;

/// <summary>
/// Deletes a department. Business rule: cannot delete a department that has child departments.
/// </summary>
public sealed record DeleteDepartmentCommand(Guid Id) : ICommand<Unit>;

public class DeleteDepartmentCommandHandler : IRequestHandler<DeleteDepartmentCommand, Unit>
{
    private readonly IDepartmentRepository _departmentRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger<DeleteDepartmentCommandHandler> _logger;

    public DeleteDepartmentCommandHandler(
        IDepartmentRepository departmentRepository,
        IUnitOfWork unitOfWork,
        ILogger<DeleteDepartmentCommandHandler> logger)
    {
        _departmentRepository = departmentRepository;
        _unitOfWork = unitOfWork;
        _logger = logger;
    }

    public async Task<Unit> Handle(DeleteDepartmentCommand request, CancellationToken cancellationToken)
    {
        var department = await _departmentRepository.GetByIdAsync(
            DepartmentId.From(request.Id), cancellationToken);

        // An unknown id returns without error, so deleting the same id twice ends the same way as
        // deleting it once.
        if (department is null) return Unit.Value; // Nothing to do.

        // Only direct children are fetched, but any deeper descendant sits under one of them, so a
        // department with any sub-department is refused here.
        var children = await _departmentRepository.GetChildrenAsync(department.Id, cancellationToken);
        if (children.Count > 0)
            throw new DomainException(
                "DEPARTMENT_HAS_CHILDREN",
                $"Department '{department.Name}' still has child departments. Move or delete them first.");

        // Removal is only staged here; nothing is persisted until SaveChangesAsync succeeds.
        _departmentRepository.Delete(department);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // The logged name is the one read when the department was loaded.
        _logger.LogInformation(
            "[DEPARTMENT] Deleted department {Id} ({Name})", request.Id, department.Name);

        return Unit.Value;
    }
}
