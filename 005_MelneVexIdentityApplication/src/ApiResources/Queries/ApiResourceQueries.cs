/*
 * Read handlers that pass the list and by-id lookups of API resources straight to the repository
 * and return the domain entities unchanged, with no mapping to DTOs.
 */
using MelneVex.Identity.Domain.ApiResources;
using MediatR;

namespace MelneVex.Identity.Application.ApiResources.Queries;

public sealed record ListApiResourcesQuery() : IRequest<IReadOnlyList<ApiResource>>;

public class ListApiResourcesQueryHandler(IApiResourceRepository repository) : IRequestHandler<ListApiResourcesQuery, IReadOnlyList<ApiResource>>
{
    public async Task<IReadOnlyList<ApiResource>> Handle(ListApiResourcesQuery request, CancellationToken cancellationToken)
    {
        return await repository.ListAsync(cancellationToken);
    }
}

public sealed record GetApiResourceByIdQuery(Guid Id) : IRequest<ApiResource?>;

public class GetApiResourceByIdQueryHandler(IApiResourceRepository repository) : IRequestHandler<GetApiResourceByIdQuery, ApiResource?>
{
    public async Task<ApiResource?> Handle(GetApiResourceByIdQuery request, CancellationToken cancellationToken)
    {
        // Whatever the repository returns, including null when nothing matches, is passed on as
        // is, so handling a missing resource is left to the caller.
        return await repository.GetByIdAsync(request.Id, cancellationToken);
    }
}
