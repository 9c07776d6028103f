namespace MelneVex.Identity.Application.Common.Interfaces;

/// <summary>
/// Service for exporting all identity database data as a SQL script.
/// </summary>
public interface IDataExportService
{
    /// <summary>
    /// Generates a SQL script containing all data from all identity tables.
    /// </summary>
    Task<string> ExportToSqlScriptAsync(CancellationToken cancellationToken = default);
}
