/*
 * Deletes one protected API resource by id: it looks the resource up, fails if it is absent, then
 * hands it to the repository and commits through the unit of work.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.ApiResources;
using MediatR;

namespace MelneVex.Identity.Application.ApiResources.Commands;

public sealed record DeleteApiResourceCommand(Guid Id) : IRequest<Unit>;

public class DeleteApiResourceCommandHandler : IRequestHandler<DeleteApiResourceCommand, Unit>
{
    private readonly IApiResourceRepository _repository;
    private readonly IUnitOfWork _unitOfWork;

    public DeleteApiResourceCommandHandler(IApiResourceRepository repository, IUnitOfWork unitOfWork)
    {
        _repository = repository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Unit> Handle(DeleteApiResourceCommand request, CancellationToken cancellationToken)
    {
        var apiResource = await _repository.GetByIdAsync(request.Id, cancellationToken);
        // An unknown id throws InvalidOperationException instead of returning a result, so the
        // caller sees the miss only as an exception and no save is attempted.
        if (apiResource is null)
            throw new InvalidOperationException($"API Resource with ID '{request.Id}' not found.");

        await _repository.DeleteAsync(apiResource, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
