/*
 * Builds a downloadable audit export as UTF-8 bytes. It reuses the paged list query through the
 * mediator, then renders the returned items as either indented camel-case JSON or quoted CSV.
 */
using System.Text;
using System.Text.Json;
using MelneVex.Identity.Application.Audit.Queries;
using MelneVex.Identity.Application.Audit.DTOs;
using MediatR;

namespace MelneVex.Identity.Application.Audit.Commands;

public sealed record ExportAuditLogsCommand(
    string? Category = null,
    string? SearchTerm = null,
    string Format = "json") : IRequest<byte[]>;

public class ExportAuditLogsCommandHandler(ISender sender) : IRequestHandler<ExportAuditLogsCommand, byte[]>
{
    public async Task<byte[]> Handle(ExportAuditLogsCommand request, CancellationToken ct)
    {
        // The export is one page of 10000, so it holds at most the first 10000 matches that the
        // list query returns.
        var query = new ListAuditLogsQuery(request.Category, request.SearchTerm, Page: 1, PageSize: 10000);
        var result = await sender.Send(query, ct);

        // Any Format other than "csv" (ignoring case), including unknown values, falls through to
        // JSON.
        if (request.Format.Equals("csv", StringComparison.OrdinalIgnoreCase))
            return ExportCsv(result.Items);

        return ExportJson(result.Items);
    }

    private static byte[] ExportJson(IReadOnlyList<AuditLogDto> logs)
    {
        var json = JsonSerializer.Serialize(logs, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });

        return Encoding.UTF8.GetBytes(json);
    }

    private static byte[] ExportCsv(IReadOnlyList<AuditLogDto> logs)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Timestamp,Category,Action,ActorEmail,TargetType,TargetId,IpAddress,Details");

        foreach (var log in logs)
        {
            // Every field is wrapped in double quotes, so commas and line breaks inside a value
            // stay in one cell. The timestamp uses the round-trip "O" format.
            sb.AppendLine($"\"{log.Timestamp:O}\",\"{EscapeCsv(log.Category)}\",\"{EscapeCsv(log.Action)}\",\"{EscapeCsv(log.ActorEmail)}\",\"{EscapeCsv(log.TargetType)}\",\"{EscapeCsv(log.TargetId)}\",\"{EscapeCsv(log.IpAddress)}\",\"{EscapeCsv(log.Details)}\"");
        }

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Null or empty values become an empty field. Inner quotes are doubled, so say "hi" becomes
    /// say ""hi"".
    /// </summary>
    private static string EscapeCsv(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        return value.Replace("\"", "\"\"");
    }
}
