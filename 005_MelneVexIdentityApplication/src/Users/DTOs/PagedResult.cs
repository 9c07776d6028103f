/*
 * One page of a list query: the items of the page, the total count over all pages, the 1-based
 * page number and the page size. TotalPages is derived and is at least 1.
 */
namespace MelneVex.Identity.Application.Users.DTOs;

public sealed class PagedResult<T>
{
    public IReadOnlyList<T> Items { get; init; } = [];
    public int TotalCount { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }

    public int TotalPages => PageSize <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
}
