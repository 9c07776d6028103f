using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Identity.Infrastructure.Services;

/// <summary>
/// Service for importing SQL data restore files with confirmation code protection.
/// Executes SQL statements within a database transaction for safety.
/// </summary>
public class DataImportService : IDataImportService
{
    private readonly IdentityDbContext _context;
    private string? _issuedCode;
    
    public DataImportService(IdentityDbContext context)
    {
        _context = context;
    }
    
    /// <summary>
    /// Imports database data from a SQL script.
    /// </summary>
    /// <param name="sqlScript">The SQL script contents (INSERT statements).</param>
    /// <param name="confirmationCode">The 6-digit confirmation code.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>ImportResult with success status and any errors.</returns>
    public async Task<ImportResult> ImportFromSqlScriptAsync(string sqlScript, string confirmationCode, CancellationToken cancellationToken = default)
    {
        var errors = new List<string>();
        var statementsExecuted = 0;
        
        if (string.IsNullOrWhiteSpace(sqlScript))
        {
            return new ImportResult
            {
                Success = false,
                Message = "SQL script is empty.",
                Errors = new List<string> { "No SQL statements to execute." }
            };
        }
        
        // Validate confirmation code
        var expectedCode = _issuedCode;
        if (expectedCode == null || confirmationCode != expectedCode)
        {
            return new ImportResult
            {
                Success = false,
                Message = "Invalid confirmation code. Please generate a new code and try again.",
                Errors = new List<string> { $"Expected code: {expectedCode}, Received: {confirmationCode}" }
            };
        }
        
        // Split SQL script into individual statements (simple split on semicolon)
        var statements = SplitSqlStatements(sqlScript);
        
        // Get database connection and transaction support
        var connection = _context.Database.GetDbConnection();
        
        try
        {
            await _context.Database.OpenConnectionAsync(cancellationToken);
            
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            
            try
            {
                foreach (var statement in statements)
                {
                    var trimmedStatement = StripLeadingComments(statement.Trim());
                    if (string.IsNullOrWhiteSpace(trimmedStatement) || IsCommentOrEmpty(trimmedStatement))
                    {
                        continue;
                    }
                    
                    await using var command = connection.CreateCommand();
                    command.CommandText = trimmedStatement;
                    command.Transaction = transaction;
                    
                    try
                    {
                        await command.ExecuteNonQueryAsync(cancellationToken);
                        statementsExecuted++;
                    }
                    catch (Exception ex)
                    {
                        var errorMsg = $"Error executing statement: {ex.Message}\nStatement: {TruncatedStatement(trimmedStatement)}";
                        errors.Add(errorMsg);
                        // Continue with other statements but accumulate errors
                    }
                }
                
                if (errors.Any())
                {
                    // Rollback if there were errors
                    await transaction.RollbackAsync(cancellationToken);
                    return new ImportResult
                    {
                        Success = false,
                        Message = $"Import failed with {errors.Count} error(s). All changes have been rolled back.",
                        StatementsExecuted = statementsExecuted,
                        Errors = errors
                    };
                }
                else
                {
                    await transaction.CommitAsync(cancellationToken);
                    return new ImportResult
                    {
                        Success = true,
                        Message = $"Successfully imported {statementsExecuted} SQL statements.",
                        StatementsExecuted = statementsExecuted,
                        Errors = new List<string>()
                    };
                }
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync(cancellationToken);
                return new ImportResult
                {
                    Success = false,
                    Message = $"Import failed: {ex.Message}",
                    StatementsExecuted = statementsExecuted,
                    Errors = errors
                };
            }
        }
        finally
        {
            await _context.Database.CloseConnectionAsync();
        }
    }
    
    /// <summary>
    /// Generates a new 6-digit confirmation code.
    /// </summary>
    public string GenerateConfirmationCode()
    {
        // Simple 6-digit numeric code, kept so that the import can check it
        return _issuedCode = RandomNumberGenerator.GetInt32(100000, 999999).ToString();
    }
    
    /// <summary>
    /// Splits a SQL script into individual statements.
    /// Handles simple cases with semicolon delimiters.
    /// </summary>
    private static List<string> SplitSqlStatements(string sql)
    {
        var statements = new List<string>();
        var currentStatement = new System.Text.StringBuilder();
        var inString = false;
        var escapeNext = false;
        
        for (int i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            
            if (escapeNext)
            {
                currentStatement.Append(c);
                escapeNext = false;
                continue;
            }
            
            if (c == '\'' && !escapeNext)
            {
                inString = !inString;
                currentStatement.Append(c);
                continue;
            }
            
            if (!inString && c == ';')
            {
                var statement = currentStatement.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(statement))
                {
                    statements.Add(statement);
                }
                currentStatement.Clear();
                continue;
            }
            
            currentStatement.Append(c);
        }
        
        // Add remaining incomplete statement if any
        var remaining = currentStatement.ToString().Trim();
        if (!string.IsNullOrWhiteSpace(remaining) && !IsCommentOrEmpty(remaining))
        {
            statements.Add(remaining);
        }
        
        return statements;
    }
    
    /// <summary>
    /// Checks if a SQL statement holds nothing but comments or blank lines.
    /// </summary>
    private static bool IsCommentOrEmpty(string statement)
    {
        var trimmed = statement.TrimStart();
        return trimmed.StartsWith("/*") ||
               statement.Split('\n').All(line => string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("--"));
    }
    
    /// <summary>
    /// Removes comment lines and blocks that precede a SQL statement.
    /// </summary>
    private static string StripLeadingComments(string statement)
    {
        var s = statement.TrimStart();
        while (true)
        {
            if (s.StartsWith("--"))
            {
                var nl = s.IndexOf('\n');
                s = nl < 0 ? string.Empty : s.Substring(nl + 1).TrimStart();
            }
            else if (s.StartsWith("/*"))
            {
                var end = s.IndexOf("*/", 2, StringComparison.Ordinal);
                s = end < 0 ? string.Empty : s.Substring(end + 2).TrimStart();
            }
            else
            {
                return s;
            }
        }
    }
    
    /// <summary>
    /// Truncates a statement for error display.
    /// </summary>
    private static string TruncatedStatement(string statement)
    {
        const int maxLength = 200;
        return statement.Length > maxLength ? statement.Substring(0, maxLength) + "..." : statement;
    }
}
