/*
 * Lists every department by loading them all once, indexing them by id, and building each one's
 * name chain by walking parent links in memory rather than querying per level. Each department
 * becomes a DepartmentDto with its readable Path, slash-led FullPath and Depth. The list is sorted
 * by FullPath, ignoring case, so a parent always comes before its descendants because its FullPath
 * is a prefix of theirs.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Departments;
using MediatR;

namespace MelneVex.Identity.Application.Departments.Queries.ListDepartments;

/// <summary>Full hierarchy. Path/FullPath are built from the parent chain in memory.</summary>
public sealed record ListDepartmentsQuery
    : IQuery<IReadOnlyList<DepartmentDto>>;

public sealed record DepartmentDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public Guid? ParentId { get; init; }
    public string Description { get; init; }
    public bool IsActive { get; init; }
    public string Path { get; init; } = "";      // "Group / Division / Sub" without leading slash
    public string FullPath { get; init; } = "";  // "/Group/Division/Sub" with leading slash
    public int Depth { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}

public class ListDepartmentsQueryHandler
    : IRequestHandler<ListDepartmentsQuery, IReadOnlyList<DepartmentDto>>
{
    private readonly IDepartmentRepository _departmentRepository;

    public ListDepartmentsQueryHandler(IDepartmentRepository departmentRepository)
    {
        _departmentRepository = departmentRepository;
    }

    public async Task<IReadOnlyList<DepartmentDto>> Handle(
        ListDepartmentsQuery request, CancellationToken cancellationToken)
    {
        var all = await _departmentRepository.ListAsync(cancellationToken);
        // The map lets BuildDto resolve any parent without another repository call; ToDictionary
        // throws if two departments share an id.
        var byId = all.ToDictionary(d => d.Id.Value, d => d);

        return all
            .Select(d => BuildDto(d, byId))
            .OrderBy(d => d.FullPath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static DepartmentDto BuildDto(
        Department d,
        IReadOnlyDictionary<Guid, Department> byId)
    {
        // Walk up to collect ancestors (name chain).
        var chain = new List<string>();
        var current = d;
        // Caps the walk at 100 names, so a parent loop in stored data ends instead of spinning,
        // and a deeper chain keeps only the 100 nearest names.
        var safety = 0;
        while (current is not null && safety++ < 100)
        {
            // Inserting at the front makes the chain read root first: for Sub under Division under
            // Group it ends as Group, Division, Sub.
            chain.Insert(0, current.Name);
            // A parent id missing from the map ends the walk, so that department's path starts at
            // the last ancestor found.
            current = current.ParentId is { } pid && byId.TryGetValue(pid.Value, out var parent)
                ? parent
                : null;
        }

        // With Group, Division and Sub this gives Path "Group / Division / Sub", FullPath
        // "/Group/Division/Sub" and Depth 2; a root department has Depth 0.
        var pathSegments = chain.ToArray();
        var path = string.Join(" / ", pathSegments);
        var fullPath = "/" + string.Join("/", pathSegments);

        return new DepartmentDto
        {
            Id = d.Id.Value,
            Name = d.Name,
            ParentId = d.ParentId?.Value,
            Description = d.Description,
            IsActive = d.IsActive,
            Path = path,
            FullPath = fullPath,
            Depth = Math.Max(0, pathSegments.Length - 1),
            CreatedAt = d.CreatedAt
        };
    }
}
