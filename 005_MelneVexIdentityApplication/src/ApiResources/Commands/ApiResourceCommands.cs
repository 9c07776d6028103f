/*
 * Handles creating and updating API resources. Each handler first checks through the repository
 * that the name is not taken, then stores the name lower-cased and commits through the unit of
 * work. A name conflict or a missing resource raises InvalidOperationException before anything is
 * changed.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.ApiResources;
using MediatR;

namespace MelneVex.Identity.Application.ApiResources.Commands;

public sealed record CreateApiResourceCommand(string Name, string DisplayName, string Description) : IRequest<Guid>;

public class CreateApiResourceCommandHandler(IApiResourceRepository repository, IUnitOfWork unitOfWork) : IRequestHandler<CreateApiResourceCommand, Guid>
{
    public async Task<Guid> Handle(CreateApiResourceCommand request, CancellationToken cancellationToken)
    {
        // The lookup receives the name as sent, before it is lower-cased.
        var existing = await repository.ExistsByNameAsync(request.Name, cancellationToken);
        if (existing) throw new InvalidOperationException($"API Resource '{request.Name}' already exists.");

        var resource = new ApiResource
        {
            Name = request.Name.ToLowerInvariant(),
            DisplayName = request.DisplayName,
            Description = request.Description
        };

        await repository.AddAsync(resource, cancellationToken);
        // The commit happens here, and the new Id is read only after it.
        await unitOfWork.SaveChangesAsync(cancellationToken);

        return resource.Id;
    }
}

public sealed record UpdateApiResourceCommand(Guid Id, string Name, string DisplayName, string Description) : IRequest<Unit>;

public class UpdateApiResourceCommandHandler(IApiResourceRepository repository, IUnitOfWork unitOfWork) : IRequestHandler<UpdateApiResourceCommand, Unit>
{
    public async Task<Unit> Handle(UpdateApiResourceCommand request, CancellationToken cancellationToken)
    {
        var resource = await repository.GetByIdAsync(request.Id, cancellationToken);
        if (resource == null) throw new InvalidOperationException($"API Resource with ID '{request.Id}' not found.");

        var existingByName = await repository.GetByNameAsync(request.Name, cancellationToken);
        // A match on the same Id is allowed, so resubmitting a resource's current name is not a
        // conflict.
        if (existingByName != null && existingByName.Id != request.Id)
            throw new InvalidOperationException($"API Resource '{request.Name}' already exists.");

        // Fields are changed only after both checks pass, so a failed check leaves the loaded
        // entity untouched.
        resource.Name = request.Name.ToLowerInvariant();
        resource.DisplayName = request.DisplayName;
        resource.Description = request.Description;

        await repository.UpdateAsync(resource, cancellationToken);
        await unitOfWork.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
