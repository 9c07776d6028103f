/*
 * Creates a department and returns its new id. It first asks the repository whether the trimmed
 * name already exists under the same parent, and throws a DUPLICATE_DEPARTMENT domain error if it
 * does. Otherwise it builds the department and saves it through the unit of work. The check runs
 * before Add and SaveChangesAsync, so a duplicate throws before anything is added.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Departments;
using MediatR;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Application.Departments.Commands.CreateDepartment;

public class CreateDepartmentCommandHandler
    : IRequestHandler<CreateDepartmentCommand, Guid>
{
    private readonly IDepartmentRepository _departmentRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger<CreateDepartmentCommandHandler> _logger;

    public CreateDepartmentCommandHandler(
        IDepartmentRepository departmentRepository,
        IUnitOfWork unitOfWork,
        ILogger<CreateDepartmentCommandHandler> logger)
    {
        _departmentRepository = departmentRepository;
        _unitOfWork = unitOfWork;
        _logger = logger;
    }

    public async Task<Guid> Handle(CreateDepartmentCommand request, CancellationToken cancellationToken)
    {
        // A null ParentId gives a null parent, which the log reports as "(root)".
        var parentId = request.ParentId is { } pid ? DepartmentId.From(pid) : null;

        // Trimmed, so " Sales " is looked up as "Sales" under the same parent id.
        var exists = await _departmentRepository.ExistsByNameAsync(request.Name.Trim(), parentId, cancellationToken);
        if (exists)
            throw new Domain.Common.DomainException(
                "DUPLICATE_DEPARTMENT",
                $"A department named '{request.Name}' already exists under this parent.");

        var department = Department.Create(request.Name, parentId, request.Description);

        _departmentRepository.Add(department);
        // A failing save throws here, before the log line runs and before an id is returned.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("[DEPARTMENT] Created department {Name} (parent={Parent})",
            department.Name, parentId?.Value.ToString() ?? "(root)");

        return department.Id.Value;
    }
}
