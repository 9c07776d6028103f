/*
 * Returns one page of audit records filtered by an optional category and search term, along with
 * the total number of matching records. The handler turns the page number and page size into a
 * skip offset. It fetches that slice from the repository, then makes a separate count call with
 * the same filters, and copies each record field by field into a DTO.
 */
using MelneVex.Identity.Application.Audit.DTOs;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Application.Users.DTOs;
using MelneVex.Identity.Domain.Audit;
using MediatR;

namespace MelneVex.Identity.Application.Audit.Queries;

public sealed record ListAuditLogsQuery(
        string? Category = null,
        string? SearchTerm = null,
        int Page = 1,
        int PageSize = 50) : IQuery<PagedResult<AuditLogDto>>;

public class ListAuditLogsQueryHandler(IAuditLogRepository auditLogRepository) :
        IRequestHandler<ListAuditLogsQuery, PagedResult<AuditLogDto>>
    {
        public async Task<PagedResult<AuditLogDto>> Handle(
            ListAuditLogsQuery request, CancellationToken cancellationToken)
        {
            // Pages start at 1, so Page 3 with PageSize 50 gives skip 100 and returns matches 101
            // to 150.
            var skip = (request.Page - 1) * request.PageSize;

            var logs = await auditLogRepository.ListAsync(
                request.Category, request.SearchTerm, skip, request.PageSize, cancellationToken);

            // The count uses only the filters and ignores skip and size, so TotalCount covers
            // every match and not just this page.
            var totalCount = await auditLogRepository.CountAsync(
                request.Category, request.SearchTerm, cancellationToken);

            var items = logs.Select(l => new AuditLogDto
            {
                Id = l.Id,
                Action = l.Action,
                Category = l.Category,
                ActorUserId = l.ActorUserId,
                ActorEmail = l.ActorEmail,
                TargetType = l.TargetType,
                TargetId = l.TargetId,
                Details = l.Details,
                IpAddress = l.IpAddress,
                UserAgent = l.UserAgent,
                Timestamp = l.Timestamp
            }).ToList();

            return new PagedResult<AuditLogDto>
            {
                Items = items,
                TotalCount = totalCount,
                Page = request.Page,
                PageSize = request.PageSize
            };
        }
    }
