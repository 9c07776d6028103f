/*
 * Answers the dashboard query with four totals read one after another. Users and roles come from
 * repository CountAsync calls. Access groups are counted by loading the full list and taking its
 * size. Client applications are counted by walking the OpenIddict application manager's async
 * stream one item at a time. The DTO is built only after all four reads finish, and any read that
 * throws ends the query with no partial result.
 */
using MelneVex.Identity.Application.AccessGroups;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Users;
using MediatR;
using OpenIddict.Abstractions;

namespace MelneVex.Identity.Application.Dashboard.Queries.GetDashboardStats;

/// <summary>
/// Carries no parameters, so every request returns the same four totals.
/// </summary>
public sealed record GetDashboardStatsQuery : IRequest<DashboardStatsDto>;

public sealed record DashboardStatsDto
{
    public int UserCount { get; init; }
    public int ClientCount { get; init; }
    public int RoleCount { get; init; }
    public int AccessGroupCount { get; init; }
}

public class GetDashboardStatsQueryHandler : IRequestHandler<GetDashboardStatsQuery, DashboardStatsDto>
{
    private readonly IUserRepository _userRepository;
    private readonly IOpenIddictApplicationManager _applicationManager;
    private readonly IRoleRepository _roleRepository;
    private readonly IAccessGroupRepository _accessGroupRepository;

    public GetDashboardStatsQueryHandler(
        IUserRepository userRepository,
        IOpenIddictApplicationManager applicationManager,
        IRoleRepository roleRepository,
        IAccessGroupRepository accessGroupRepository)
    {
        _userRepository = userRepository;
        _applicationManager = applicationManager;
        _roleRepository = roleRepository;
        _accessGroupRepository = accessGroupRepository;
    }

    public async Task<DashboardStatsDto> Handle(GetDashboardStatsQuery request, CancellationToken cancellationToken)
    {
        // Each read is awaited before the next starts rather than run concurrently.
        var userCount = await _userRepository.CountAsync(cancellationToken);
        var roleCount = await _roleRepository.CountAsync(cancellationToken);
        var accessGroups = await _accessGroupRepository.ListAsync(cancellationToken);
        // The count equals the number of items ListAsync returned, with every group loaded first.
        var accessGroupCount = accessGroups.Count;

        var clientCount = 0;
        // Given only the token, ListAsync yields every registered application and each adds one,
        // so with none registered the count stays 0.
        await foreach (var _ in _applicationManager.ListAsync(cancellationToken: cancellationToken))
            clientCount++;

        return new DashboardStatsDto
        {
            UserCount = userCount,
            ClientCount = clientCount,
            RoleCount = roleCount,
            AccessGroupCount = accessGroupCount
        };
    }
}
